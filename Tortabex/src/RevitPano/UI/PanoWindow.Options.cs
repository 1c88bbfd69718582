/*
 * Holds the shared look and option tables for the partial PanoWindow class, plus a few small
 * helpers and nested types. Static brushes are built once through Hex from Strings entries, and
 * every control factory here paints with them. Many option lists come as label/phrase array pairs
 * that match by position, so the same index picks both the text shown and the text tied to it. The
 * AI model arrays follow the same rule across six arrays. Nested types describe the saved style
 * and preset data and two single-choice chip controls, which report user clicks through a
 * callback.
 */
namespace RevitPano.UI;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalvaLia.UI;

public partial class PanoWindow : Window
{
    /// <summary>
    /// Static and readonly, so each brush is created once when the class is first used and is
    /// shared by every control these helpers build.
    /// </summary>
    private static readonly Brush Bg = Hex(Strings.E_010D10);
    private static readonly Brush PanelBg = Hex(Strings.E_1B1B23);
    private static readonly Brush FieldBg = Hex(Strings.E_1B1B23);
    private static readonly Brush FieldBorder = Hex(Strings.E_3B3B46);
    private static readonly Brush Fg = Hex(Strings.E_E8E8EE);
    private static readonly Brush FgDim = Hex(Strings.E_8A8A93);
    private static readonly Brush Accent = Hex(Strings.E_5A28BD);
    private static readonly Brush ChipBg = Hex(Strings.E_1B1B23);
    private static readonly Brush Danger = Hex(Strings.E_F65A6A);
    /// <summary>
    /// Three mode labels, shown in the order listed.
    /// </summary>
    private static readonly string[] Modes = { Strings.Inspire, Strings.E_360, Strings.Exact };
    private static readonly string[] Tabs =
    {
        Strings.Identity, Strings.Atmosphere, Strings.World, Strings.Street, Strings.Interior, Strings.Site, Strings.Adjust,
    };
    private static readonly string[] Seasons = { Strings.Default, Strings.Spring, Strings.Summer, Strings.Fall, Strings.Winter };
    /// <summary>
    /// Matches Seasons by position: Seasons[i] is the label and SeasonPhrases[i] its phrase, so
    /// both arrays must be edited together and stay the same length (five each).
    /// </summary>
    private static readonly string[] SeasonPhrases =
    {
        Strings.E,
        Strings.ASpringDayInFullGreenSpring,
        Strings.ASunnySummerDay,
        Strings.AFallDayWithFallFoliageAutumn,
        Strings.AWinterDayWithSnowCoveredGroundAndBareTreesWinter,
    };
    /// <summary>
    /// Six labels; StylePhrases below holds six entries in the same order.
    /// </summary>
    private static readonly string[] Styles = { Strings.Default_2, Strings.Photo, Strings.Illustration_, Strings.Sketch_, Strings.Render_, Strings._3D };
    private static readonly string[] StylePhrases =
    {
        Strings.E_2,
        Strings.PhotorealisticCameraPhoto,
        Strings.Illustrated,
        Strings.AHandDrawnSketch,
        Strings.A3DRender,
        Strings.a3DGeometricRenderedViewWithRealisticMaterialsAndLighting,
    };
    /// <summary>
    /// Auto comes first and Default second; ContextPhrases lines up entry for entry, eight each, so
    /// inserting a label means inserting its phrase at the same index.
    /// </summary>
    private static readonly string[] Contexts = { Strings.Auto, Strings.Default, Strings.BareEmptyLot, Strings.Suburb, Strings.City, Strings.HistoricQuarter, Strings.Waterfront, Strings.Park };
    private static readonly string[] ContextPhrases =
    {
        Strings.AnoneKeepTheSkyAndTerrain,
        Strings.E,
        Strings.SetOnABareEmptyLot,
        Strings.LowRiseSuburbOfDetachedHomes,
        Strings.DenseUrbanCityOfAppropriateEraStoreysHistoricEraIfInferable,
        Strings.SetInAnHistoricQuarter,
        Strings.SetByWaterFrontingARiver,
        Strings.SetInAPark,
    };
    /// <summary>
    /// Eight ground labels with eight phrases in GroundPhrases, matched by index in the same way as
    /// the other pairs.
    /// </summary>
    private static readonly string[] Grounds = { Strings.Auto_, Strings.Default, Strings.NoChanges, Strings.Concrete, Strings.Pavers, Strings.BrickPavers, Strings.Gravel, Strings.Grass };
    private static readonly string[] GroundPhrases =
    {
        Strings.Noneationalmdash,
        Strings.E,
        Strings.KeepTheExistingGroundUnchanged,
        Strings.PaintThePlazaWithAPlainConcreteFinish,
        Strings.PaintThePlazaWithWideCementPavers,
        Strings.PaintThePlazaWithTerracottaBrickStripsInAHerringbonePatternBrickPavers,
        Strings.PaintThePlazaWithColoredGravelAroundTheBuildingLeaveLawnForegroundUntouchedGravel,
        Strings.PaintTheForegroundLawnWithAnEvenManicuredLawnCoverageGrass,
    };
    /// <summary>
    /// Seven entries, one fewer than Contexts, with no Park entry, so an index valid for Contexts
    /// is not always valid here.
    /// </summary>
    private static readonly string[] SiteContexts = { Strings.Auto, Strings.Default, Strings.IsolatedBuilding, Strings.Suburb, Strings.City_2, Strings.HistoricQuarter, Strings.Waterfront };
    private static readonly string[] SiteContextPhrases =
    {
        Strings.AnoneKeepTheSurroundingsAsIs,
        Strings.E,
        Strings.IsolatedBuildingAKeepTheLandscapeButIgnoreAnyNeighbouringStructures,
        Strings.LowRiseSuburbOfDetachedHomes_2,
        Strings.DenseUrbanCityOfAppropriateEraStoreysHistoricEraIfInferable_2,
        Strings.SetInAnHistoricQuarter_2,
        Strings.SetByWaterFrontingARiver_2,
    };
    /// <summary>
    /// Eight interior style labels; IntStylePhrases keeps the same eight positions.
    /// </summary>
    private static readonly string[] IntStyles = { Strings.Auto_2, Strings.Default_3, Strings.Photo_2, Strings.Render_2, Strings.Architecture, Strings.Stylized, Strings.Illustration_2, Strings.Sketch_2 };
    private static readonly string[] IntStylePhrases =
    {
        Strings.E,
        Strings.PhotorealisticPreservingTheExistingObjectsAndMaterials,
        Strings.APhotorealisticCameraPhotographStyle,
        Strings.APhotorealisticArchitecturalRenderingStyle,
        Strings.APolishedArchitecturalViewHighFidelityRenderedInteriorStyle,
        Strings.AStylizedConceptInteriorRenderWithStrongArtDirectionAndHeroLighting,
        Strings.ANaturalMedia_InkWashColoredPencilsStyle,
        Strings.AHandDrawnInteriorSketchStyle,
    };
    /// <summary>
    /// Three warmth labels paired with the three WarmthPhrases by index.
    /// </summary>
    private static readonly string[] Warmths = { Strings.Neutral, Strings.Warm, Strings.Cool };
    private static readonly string[] WarmthPhrases =
    {
        Strings.E,
        Strings.WarmerPaletteFrom25500KToward2700KCandlelightAtTheWarmEndPreserveAmbientColorsTemperatureShiftInsteadOfNeutralizingThem,
        Strings.CoolerPalette_IncreaseMeasuredBlueGreenTowardOverallCoolnessAndCleanlinessPreserveAmbientShadowColorTemperatureMoveTowardHigherColorTemperatureRather_FiftyThousandColorFilterApplyALightTemperatureAndMoodShiftThatTheUserCanAccept,
    };
    /// <summary>
    /// Five labels matched with the five WindowViewPhrases entries.
    /// </summary>
    private static readonly string[] WindowViews = { Strings.Default, Strings.Outdoor, Strings.City, Strings.Exterior, Strings.HistoricQuarter };
    private static readonly string[] WindowViewPhrases =
    {
        Strings.E,
        Strings.PreserveTheStockViewsStockColors,
        Strings.DefaultViews,
        Strings.AStreetLifeViewWithPeopleAndLivelyStreetActivity,
        Strings.AUrbanCityViewShowingDenseCityForm,
    };
    /// <summary>
    /// Four amount labels with no phrase array beside them in this file.
    /// </summary>
    private static readonly string[] CarAmounts = { Strings.Auto, Strings.None_, Strings.LightTraffic, Strings.HeavyTraffic };
    private static readonly string[] CarKinds = { Strings.Auto_, Strings.Default_3, Strings.Illustration_2, Strings.Cars, Strings.Stylized, Strings.SuvsAndVans, Strings.FerrariRed };
    /// <summary>
    /// Seven phrases for the seven CarKinds; slot 0 is null, so code reading it must allow for
    /// null.
    /// </summary>
    private static readonly string[] CarKindPhrases = { null, Strings.E_3, Strings.MixedWithVariousModelsAndColors, Strings.OnlyCarsOfVariousModelsAndColors, Strings.OnlyTrucksCommercialVehiclesAndPickups, Strings.OnlySuvsCrossoversAndVans, Strings.OnlyFerrariReds };
    private static readonly string[] PeopleKinds = { Strings.Auto_, Strings.Mixed, Strings.Default_4, Strings.Children, Strings.Elderly, Strings.Cyclists };
    /// <summary>
    /// Six entries aligned with PeopleKinds, with null at index 0 where the Auto label sits.
    /// </summary>
    private static readonly string[] PeopleKindPhrases =
    {
        null,
        Strings.E_4,
        Strings.MixedAdultsChildrenElderlyAndCyclesKeepDefaultVariety,
        Strings.OnlyChildren,
        Strings.OnlyElderlyPeopleAdultsReplacedAndChildrenRemovedUnlessAskedFor,
        Strings.OnlyPeopleOnBicyclesNoCarsDominantInstead,
    };
    /// <summary>
    /// Six labels; StreetFurnKindPhrases has six entries, the first one null.
    /// </summary>
    private static readonly string[] StreetFurnKinds = { Strings.Auto_, Strings.Mixed_2, Strings.Landscaping, Strings.Fountains, Strings.SculpturesAndArt, Strings.A_FrameSignsAndBanners };
    private static readonly string[] StreetFurnKindPhrases =
    {
        null,
        Strings.E_5,
        Strings.ALandscapingPlazaMixOfPlantersFoliageShrubsPalmsAndStonePlaza,
        Strings.AFountainsPlazaPrioritizeFountainsAndClearVisibleWaterOrPondFeatures,
        Strings.APublicBillboardsPlazaPackTheViewWithSculpturesAndPublicSignsORSculpturesOnlyOnlyToLargePublicSignOrOutdoorSculptures,
        Strings.AStreetscapeRetailStore_FrontPlazaSetBySmallACartoonSignsAndBannersAloneNoSculpturesNoTreesLeaveTheEnvironmentOtherthanLightBusinessLabelsLow_RiseBillboardSignsNotPeopleNotVehicles,
    };
    /// <summary>
    /// Seven theme labels with seven phrases below, index 0 null for the Auto label.
    /// </summary>
    private static readonly string[] PlantThemes = { Strings.Auto_, Strings.Default_5, Strings.HistoricQuarter, Strings.Overgrown, Strings.Flowering, Strings.Neglected, Strings.Manicured };
    private static readonly string[] PlantThemePhrases =
    {
        null,
        Strings.E_6,
        Strings.MatureLushTreesAndShrubsRobustCreepingAndVineyardMatureIf,
        Strings.OvergrownTreesAndShrubsGrowthPastThePruningLineVinePlantsWipe,
        Strings.BloomTreesAndShrubsInFullFlowerWhereFlowerSpeciesNaturally,
        Strings.NeglectedPlantingWeedyOverLongOvergrownShadeTreesLeavesYellowing,
        Strings.PrunedPlantingTreesAndShrubsWellTieredManicuredAndShearedEvenly,
    };
    // which colour of trees/plants to inject
    private static readonly string[] FlowerColors =
    {
        Strings.Auto_, Strings.Mixed_3,
        Strings.Warm,
        Strings.PinkRose,
        Strings.Ruddy_OrangeRed,
        Strings.Red,
    };
    // short prompt fragments per FlowerColors index (null = nothing for Auto)
    private static readonly string[] FlowerColorPhrases =
    {
        null,
        Strings.SpringTreeColorModeAPrecisePinkSpringPalette,
        Strings.AllVisibleDeciduousTreeFoliageUseAVividLushShortKittyColorWhereA,
        Strings.AllVisibleFoliageUseADarkMaroonBurgundyPurpleRedSlightlyDarkerThan,
        Strings.AllVisibleFoliageUseADeepVibrantCrimsonRuddyRedNotPinkNorCoral,
        Strings.FoliageUseADarkNavyBurgundyDeepPurpleMahoganyDarkerMorInfluencedThan,
    };
    /// <summary>
    /// Six labels; FurnKindPhrases matches them one for one, starting with null.
    /// </summary>
    private static readonly string[] FurnKinds = { Strings.Auto_, Strings.Mixed_4, Strings.Stylized, Strings.Photo_2, Strings.Tables, Strings.Desk_ };
    private static readonly string[] FurnKindPhrases =
    {
        null,
        Strings.E_7,
        Strings.ForeCarefulAddScatteredPlacesToSitOrPauseModernChairsStoolsAnd,
        Strings.AddModernSofasLoungeSeatingAndComfyPlacesToSitInFits,
        Strings.AddModernTablesInFitsScreeningOutPeople,
        Strings.AddModernOfficeDeskComputerDeskWorkDeskAndDeskPlayerStyleFurnitureInCubiclesAndSideOfficesMaintainReasonableOverlayWhenAdding,
    };
    /// <summary>
    /// Six labels paired with six LightFixtureKindPhrases, the first null.
    /// </summary>
    private static readonly string[] LightFixtureKinds = { Strings.Auto_, Strings.Mixed_5, Strings.PendantLights, Strings.MountedLights, Strings.FloorLamps, Strings.DeskLamps };
    private static readonly string[] LightFixtureKindPhrases =
    {
        null,
        Strings.E_8,
        Strings.AddCarefulPendantFlagLightsHangingCablesThatMatchTheExistingOneAt,
        Strings.AddCarefulCeilingMountedLightsFlushMountedCeilingLampsUsingNonGlaringColorsAndNotPlacingThemOutsideClearBackground,
        Strings.AddCarefulFloorLampsStandingLampsSmallOrMediumCountUsingTheExistingLampStyleWithoutDisplacingFurnitureLayouts,
        Strings.AddCarefulDeskLampsSmallTableLampsOrFloorLampsCountUsingTheExistingLampHeightPlacedNextToEmptySideOfDeskOrTableCalmSoftColorsOnly,
    };
    /// <summary>
    /// Five labels; ArtStyleKindPhrases has five entries, index 0 null.
    /// </summary>
    private static readonly string[] ArtStyleKinds = { Strings.Auto_, Strings.Mixed_6, Strings.RelaxedModernPainting, Strings.ComplementaryColorPainting, Strings.Decorative_ };
    private static readonly string[] ArtStyleKindPhrases =
    {
        null,
        Strings.DefaultOnlyKeepAmbientNonfocusArtInTheRoomPreserveItsExactIdentityWithAStyleFiltered,
        Strings.AddRelaxedModernPaintingsSoftBrushedShortAbstractSketchlikeArtWithWideSpottedLightingCleanShapesAndGentleTones,
        Strings.AddComplementaryColorPaintingsVividComplementaryPaletteNearEqualMaskingInsideTheRoomUsingTheExistingWall,
        Strings.ReplaceTheCoConnectingArtNoWithCabinetArtCanvasesWithStrongAbstractionsPrioritizeHighSaturationColors,
    };
    /// <summary>
    /// Start of six parallel model tables: names, ids, tags, pano flag, base pixels and size-cost
    /// flag all use one index per model, and each holds five entries.
    /// </summary>
    private static readonly string[] AiModelNames = { Strings.Standard, Strings.Premium, Strings.ProPlus, Strings.PixyCine, Strings.Pixy8 };
    /// <summary>
    /// AiModelIds[i] belongs to AiModelNames[i]; index 0 is Strings.Empty.
    /// </summary>
    private static readonly string[] AiModelIds = { Strings.Empty, Strings.Flux2_Dev, Strings.NanoBanana_2, Strings._3d_2_5_Turbo, Strings._3d_2_5_Pro };
    /// <summary>
    /// Tag text per model, in the same order as AiModelNames.
    /// </summary>
    private static readonly string[] AiModelTags =
    {
        Strings._10Pixels,
        Strings._20Pixels,
        Strings._30Pixels,
        Strings.HyPlusHDVideoGeneration10Pixels,
        Strings.UltraHighDetailRealisticImageGeneration30Pixels,
    };
    // which models can produce a 360° panoramic view
    private static readonly bool[] AiModelPanoAllowed = { true, true, true, false, false };
    // base cost per set
    private static readonly int[] AiModelBasePixels = { 30, 20, 10, 10, 20 };
    // which models' Size dropdown changes generation cost
    private static readonly bool[] AiModelSizeAffectsCost = { true, true, false, false, false };
    /// <summary>
    /// Like the other brushes, built once via Hex and shared.
    /// </summary>
    private static readonly Brush PixelGreen = Hex(Strings.E_1B6B30);

    /// <summary>
    /// AcceptsReturn lets Enter add a line, and with wrapping on and a fixed height the vertical
    /// scroll bar shows only once the text outgrows the box.
    /// </summary>
    private TextBox MultilineBox(int height, string tooltip)
    {
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = height,
            Background = FieldBg,
            Foreground = Fg,
            BorderBrush = FieldBorder,
            CaretBrush = Fg,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = tooltip
        };
        return box;
    }
    /// <summary>
    /// The 6-unit left margin and no right margin space buttons evenly when several sit in one
    /// horizontal row.
    /// </summary>
    private static Button SmallButton(string text)
    {
        return new Button
        {
            Content = text,
            Background = ChipBg,
            Foreground = Fg,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12
        };
    }
    /// <summary>
    /// Passing no foreground, or null, falls back to Fg, so callers give only the background in the
    /// usual case.
    /// </summary>
    private static Button ActionButton(string text, Brush background, Brush foreground = null)
    {
        return new Button
        {
            Content = text,
            Height = 36,
            Margin = new Thickness(4),
            Background = background,
            Foreground = foreground ?? Fg,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }
    private void CancelRender()
    {
        // The user is asked first; declining returns at once and leaves both the overlay and the
        // running render untouched.
        if (!PixelSpendPrompts.ConfirmCancel(this))
        {
            return;
        }

        // The overlay switches to its cancelling state before the token is cancelled, so it
        // already shows that state when the cancellation takes effect.
        _overlay.MarkCancelling();

        try
        {
            // The null-conditional call does nothing when no render token source exists.
            _renderCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
    private void ShowRenderingPhase()
    {
        // Sets the overlay phase text for the rendering step.
        _overlay.SetPhase(Strings.RenderingTheBaseImage___);
    }
    private void ShowWaitingPhase()
    {
        // Sets the overlay phase text for the waiting step.
        _overlay.SetPhase(Strings.ThisUsuallyTakes3m15m_);
    }
    /// <summary>A reusable style: a saved AI prompt plus the slider values that define it.</summary>
    private sealed class StyleDef
    {
        /// <summary>
        /// The three string properties start as Strings.E rather than null, while sliders has no
        /// initializer and stays null until assigned, so code reading a style must check it.
        /// </summary>
        public string name
        {
            get;
            set;
        } = Strings.E;
        public string scope
        {
            get;
            set;
        } = Strings.E;
        public string prompt
        {
            get;
            set;
        } = Strings.E;
        /// <summary>Every slider and list value the style carries, keyed by name.</summary>
        public Dictionary<string, double> sliders
        {
            get;
            set;
        }
    }
    /// <summary>Shape of a style-library JSON file.</summary>
    private sealed class StyleLibraryFile
    {
        public string comment
        {
            get;
            set;
        }
        /// <summary>
        /// Starts as an empty list, so a new file object can be added to without a null check.
        /// </summary>
        public List<StyleDef> styles
        {
            get;
            set;
        } = new List<StyleDef>();
    }

    /// <summary>A named preset holding every choice the panel makes.</summary>
    private sealed class PresetData
    {
        public int Mode
        {
            get;
            set;
        }
        public string PresetName
        {
            get;
            set;
        }
        /// <summary>
        /// Properties with an initializer start at set values (Time 12.0, Clouds 15.0, Green 20.0,
        /// TreeMaturity 50.0, Textiles, Artwork, Decor and ArtLight 30.0, Weathering 10.0,
        /// Furnishing 40.0, MaterialOv 50.0); the rest start at 0, false or null.
        /// </summary>
        public double Time
        {
            get;
            set;
        } = 12.0;
        public double Clouds
        {
            get;
            set;
        } = 15.0;
        public int Season
        {
            get;
            set;
        }
        public int Style
        {
            get;
            set;
        }
        public double People
        {
            get;
            set;
        }
        public bool Fog
        {
            get;
            set;
        }
        public bool Rain
        {
            get;
            set;
        }
        public bool Snow
        {
            get;
            set;
        }
        public int Context
        {
            get;
            set;
        }
        public int Ground
        {
            get;
            set;
        }
        public int SiteContext
        {
            get;
            set;
        }
        public double Green
        {
            get;
            set;
        } = 20.0;
        public int PlantTheme
        {
            get;
            set;
        }
        public double TreeMaturity
        {
            get;
            set;
        } = 50.0;
        public double Flowering
        {
            get;
            set;
        }
        public int FlowerColor
        {
            get;
            set;
        }
        public double Lawn
        {
            get;
            set;
        }
        public int CarAmount
        {
            get;
            set;
        }
        public int CarStyle
        {
            get;
            set;
        }
        public int PeopleKind
        {
            get;
            set;
        }
        public int StreetFurnKind
        {
            get;
            set;
        }
        public int FurnKind
        {
            get;
            set;
        }
        public int LightFixtures
        {
            get;
            set;
        }
        public double Textiles
        {
            get;
            set;
        } = 30.0;
        public double Artwork
        {
            get;
            set;
        } = 30.0;
        public int ArtStyle
        {
            get;
            set;
        }
        public double StreetFurniture
        {
            get;
            set;
        }
        public double Weathering
        {
            get;
            set;
        } = 10.0;
        public int IntStyle
        {
            get;
            set;
        }
        public double Furnishing
        {
            get;
            set;
        } = 40.0;
        public double Decor
        {
            get;
            set;
        } = 30.0;
        public double ArtLight
        {
            get;
            set;
        } = 30.0;
        /// <summary>
        /// The only int here with a non-zero starting value; every other int property starts at 0.
        /// </summary>
        public int Warmth
        {
            get;
            set;
        } = 1;
        public int WindowView
        {
            get;
            set;
        }
        public double MaterialOv
        {
            get;
            set;
        } = 50.0;
        public double GeometryOv
        {
            get;
            set;
        }
        /// <summary>
        /// No initializer, so a fresh preset has null here.
        /// </summary>
        public string Negative
        {
            get;
            set;
        }
        /// <summary>
        /// Also null on a fresh preset; it is not created empty.
        /// </summary>
        public Dictionary<string, string> MaterialOverrides
        {
            get;
            set;
        }
    }
    /// <summary>A row of small rounded chips where exactly one can be selected at a time
    /// — reads as one connected control, not separate buttons.</summary>
    private sealed class SegmentedGroup
    {
        /// <summary>
        /// Callback run only when the user clicks a segment, never for selections made in code.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// One badge/label pair per item, stored in item order, so a list index equals the item
        /// index used by Selected.
        /// </summary>
        private readonly List<(Border badge, TextBlock label)> _segments = new List<(Border badge, TextBlock label)>();
        public FrameworkElement Panel
        {
            get;
        }
        /// <summary>
        /// Changed only through Select, which clamps it into range.
        /// </summary>
        public int Selected
        {
            get;
            private set;
        }
        public SegmentedGroup(string[] items, int selected, Action changed)
        {
            _changed = changed;
            // One row with one column per item gives every segment the same width.
            var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = items.Length };

            for (int i = 0; i < items.Length; i++)
            {
                // Copies the loop variable so each click handler keeps its own index; capturing i
                // itself would hand every handler the final value.
                int index = i;
                // Only the first segment rounds its left corners and only the last its right ones,
                // using CornerRadius order top-left, top-right, bottom-right, bottom-left. With
                // three items: segment 0 gets (11,0,0,11), segment 1 is square, segment 2 gets
                // (0,11,11,0); a single item gets 11 on all four corners.
                double r1 = (i == 0) ? 11 : 0;
                double r2 = (i == items.Length - 1) ? 11 : 0;
                var label = new TextBlock
                {
                    Text = items[i],
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Fg,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(r1, r2, r2, r1),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(16, 5, 16, 5),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = label
                };
                // Clicks go through the notifying overload, so the owner hears of user choices.
                badge.MouseLeftButtonUp += delegate
                {
                    Select(index, true);
                };
                _segments.Add((badge, label));
                row.Children.Add(badge);
            }

            // The outer border has radius 12 and a 1-unit edge, which leaves an inner radius of 11
            // that matches the rounded end segments.
            Panel = new Border
            {
                BorderBrush = Fg,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Background = PanelBg,
                Child = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 4),
                SnapsToDevicePixels = true
            };
            // Sets the first selection without notify, so _changed is not run while the group is
            // being built.
            Select(selected);
        }
        /// <summary>
        /// Public entry for code to move the selection; it repaints the segments but does not run
        /// the callback.
        /// </summary>
        public void Select(int index)
        {
            Select(index, false);
        }
        private void Select(int index, bool notify)
        {
            // Out-of-range indexes are pulled to the nearest end: with three segments, 9 becomes 2
            // and -1 becomes 0. With no segments the upper bound is -1, below the lower bound, and
            // Math.Clamp throws ArgumentException, so an empty items array makes the constructor
            // fail.
            Selected = Math.Clamp(index, 0, _segments.Count - 1);

            // Every segment is repainted each time, so the one that was on before is turned off
            // without tracking it separately.
            for (int i = 0; i < _segments.Count; i++)
            {
                bool on = (i == Selected);
                // The selected segment is filled with the accent colour and gets white text,
                // setting it apart from the others.
                _segments[i].badge.Background = on ? (Brush)Accent : Brushes.Transparent;
                _segments[i].label.Foreground = on ? (Brush)Brushes.White : Fg;
            }

            // The callback runs after the new state is painted, so a handler reading Selected sees
            // the new value.
            if (notify)
            {
                _changed();
            }
        }
    }
    /// <summary>A wrapping group of small rounded chips where exactly one can be selected at a time —
    /// like <see cref="SegmentedGroup"/> but wraps to several rows.</summary>
    private sealed partial class ChipGroup
    {
        /// <summary>
        /// Callback for selection changes, kept like SegmentedGroup's.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// Created when the object is created, so Panel is never null; its WrapPanel moves chips to
        /// a new row when they run out of width.
        /// </summary>
        public System.Windows.Controls.WrapPanel Panel
        {
            get;
        } = new System.Windows.Controls.WrapPanel();
        /// <summary>
        /// Readable by anyone but settable only inside the class.
        /// </summary>
        public int Selected
        {
            get;
            private set;
        }
    }
}
