/*
 * Builds a fixed, ordered catalogue of FalModel entries once, in the static constructor, and
 * exposes it read-only through Models. The named accessors pick entries from that list: Local by
 * position, Cheapest and Default by matching a model id against FalModelQuery constants. Label
 * lookups compare against each model's Label, which is its name plus its price text, and fall back
 * to Default when nothing matches. PixelCost turns a model and a detail tier into a whole-number
 * charge, using the Local flag first and then ordered substring tests on the lower-cased model id.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvaLia.Core
{
    /// <summary>
    /// Central catalogue of vision models the add-in can dispatch to.
    /// Single source of truth for model picking, pricing reference, and
    /// payload shape.
    /// </summary>
    public static class ModelRegistry
    {
        public static IReadOnlyList<FalModel> Models
        {
            // Getter-only, so it can be assigned only in the static constructor below; every
            // accessor and lookup reads from this single list.
            get;
        }

        /// <summary>
        /// Local depends on list order: index 0 must stay the local model, so inserting ahead of
        /// it changes what it returns. Cheapest is looked up by the id of the cheapest paid model.
        /// </summary>
        public static FalModel Local => Models[0];

        /// <summary>
        /// First throws InvalidOperationException if no registered model carries this id, so
        /// removing that entry breaks every caller of Cheapest.
        /// </summary>
        public static FalModel Cheapest => Models.First(m => m.ModelId == FalModelQuery.GrokId);

        /// <summary>
        /// Same rule as Cheapest: the entry with FalModelQuery.FrontalModelId must stay registered,
        /// because ByLabelOrDefault falls back to this and would throw without it.
        /// </summary>
        public static FalModel Default => Models.First(m => m.ModelId == FalModelQuery.FrontalModelId);

        /// <summary>
        /// Runs once, before the first access to any member, so the list is complete before any
        /// lookup can see it.
        /// </summary>
        static ModelRegistry()
        {
            // The list starts with the local entry so that it sits at index 0, the position Local
            // reads.
            var list = new List<FalModel>
            {
                new FalModel(
                    "805 local",
                    "local-805",
                    FalImageKeys.Local,
                    price: "free",
                    multiImage: false,
                    local: true,
                    notes: "Bundled SWIN shape matcher. No fal.ai call.",
                    apiProvider: null),
            };

            // A single-image entry: the extras go into every payload first, then the tier adds its
            // resolution, for example 256 at Standard.
            list.Add(new FalModel(
                "OpenAI GPT Image 2 — Pro",
                FalModelQuery.Gpt1Pro,
                FalImageKeys.Single,
                price: "$0.065 / image",
                multiImage: false,
                notes: "Paid frontal/axon 3d-manufacturer-experience url-mode; structured JSON",
                extra: new Dictionary<string, object?>
                {
                    [FalImageKeys.OutputFormat] = "png",
                    ["allow_down_scale_text"] = true,
                    ["temperature"] = 0.9,
                },
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Resolution] = 128,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Resolution] = 256,
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Resolution] = 512,
                    },
                }));

            // Only the High tier sets EnableReasoning to true, so DetailFlag, and through it
            // PixelCost, reports reasoning for this model at High alone.
            list.Add(new FalModel(
                "Break down the BIM element.",
                FalModelQuery.GrokId,
                FalImageKeys.Image,
                price: "$0.016 / image",
                multiImage: false,
                notes: "Cheap frontal/axon JSON; Grok 4.20 non-reasoning",
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 20,
                        [FalImageKeys.Size] = 128,
                        [FalImageKeys.EnableReasoning] = false,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 50,
                        [FalImageKeys.Size] = 256,
                        [FalImageKeys.EnableReasoning] = false,
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 50,
                        [FalImageKeys.Size] = 384,
                        [FalImageKeys.EnableReasoning] = true,
                    },
                }));

            // Same name as the entry above, but the price text differs, so the two Labels still
            // differ and ByLabel can tell them apart. No notes are passed, so Notes becomes an
            // empty string.
            list.Add(new FalModel(
                "Break down the BIM element.",
                FalModelQuery.GrokReasoningId,
                FalImageKeys.Image,
                price: "$0.018 / image",
                multiImage: false,
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 20,
                        [FalImageKeys.Size] = 128,
                        [FalImageKeys.EnableReasoning] = false,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 50,
                        [FalImageKeys.Size] = 256,
                        [FalImageKeys.EnableReasoning] = false,
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Steps] = 50,
                        [FalImageKeys.Size] = 384,
                        [FalImageKeys.EnableReasoning] = true,
                    },
                }));

            // With no extras or detail parameters, BuildPayload sends only the first image URL
            // under the image key, whatever the tier.
            list.Add(new FalModel(
                "Break down the Revit family.",
                FalModelQuery.BreakdownFamilyId,
                FalImageKeys.Image,
                price: "$0.017",
                multiImage: false));

            // Draft and High send Iterations but Standard leaves it out, so at Standard the key is
            // absent from the payload rather than sent with some value.
            list.Add(new FalModel(
                FalModelQuery.SegmentationName,
                FalModelQuery.SegmentationId,
                FalImageKeys.Single,
                price: FalModelQuery.SegmentationPrice,
                multiImage: false,
                notes: FalModelQuery.SegmentationNotes,
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Threshold] = 0.98,
                        [FalImageKeys.ImageSize] = 1024,
                        [FalImageKeys.Iterations] = 12,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Threshold] = 0.95,
                        [FalImageKeys.ImageSize] = 1024,
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.Threshold] = 0.9,
                        [FalImageKeys.ImageSize] = 2048,
                        [FalImageKeys.Iterations] = 20,
                        [FalImageKeys.Passes] = 20,
                    },
                }));

            // The local flag is left false despite the "free (local)" price text, so ApiProvider
            // falls back to FalModelQuery.ProviderSegment and PixelCost does not return 0 at its
            // first check.
            list.Add(new FalModel(
                "revit-extractor",
                FalModelQuery.RevitExtractorId,
                FalImageKeys.Single,
                price: "free (local)",
                multiImage: false,
                notes: "Rhino 3dm -> Revit Extracts fast-mode occupancy-grid reconstruction; JSON semantic geometry",
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.TextureSize] = 512,
                        [FalImageKeys.MaxTokens] = 30_000,
                        [FalImageKeys.ImageSize] = 1024,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.TextureSize] = 1024,
                        [FalImageKeys.MaxTokens] = 100_000,
                        [FalImageKeys.ImageSize] = 2048,
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.TextureSize] = 1536,
                        [FalImageKeys.MaxTokens] = 500_000,
                        [FalImageKeys.ImageSize] = 2048,
                    },
                }));

            // The face count rises with the tier, 40000, then 200000, then 800000, and only High
            // also sends EnablePbr. No apiProvider is passed, so it takes the same fallback
            // provider as the other non-local entries.
            list.Add(new FalModel(
                "Hunyuan 3D-3.1 (Tencent)",
                FalModelQuery.Hunyuan3d31Id,
                FalImageKeys.Image,
                price: "$0.08 / image",
                multiImage: false,
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.FaceCount] = 40000,
                        [FalImageKeys.GenerateType] = FalImageKeys.LowPoly,
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.FaceCount] = 200000,
                        [FalImageKeys.GenerateType] = "HighPoly",
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        [FalImageKeys.FaceCount] = 800000,
                        [FalImageKeys.GenerateType] = "HighPoly",
                        [FalImageKeys.EnablePbr] = true,
                    },
                }));

            // This is the only entry with multiImage set, so BuildPayload sends a copy of the
            // whole URL list under its image key. It is also the model Default returns.
            list.Add(new FalModel(
                "Seedream 4.5 (ByteDance)",
                FalModelQuery.FrontalModelId,
                FalImageKeys.Multi,
                price: "$0.04 / image",
                multiImage: true,
                notes: "Cheap frontal fallback; structured JSON from PNG grid composite",
                extra: new Dictionary<string, object?>
                {
                    [FalImageKeys.Format] = "png",
                    [FalImageKeys.ResponseFormat] = FalImageKeys.StructuredJson,
                },
                detailParams: new Dictionary<DetailLevel, Dictionary<string, object?>>
                {
                    [DetailLevel.Draft] = new Dictionary<string, object?>
                    {
                        ["reasoning_effort"] = "minimal",
                    },
                    [DetailLevel.Standard] = new Dictionary<string, object?>
                    {
                        ["reasoning_effort"] = "auto",
                    },
                    [DetailLevel.High] = new Dictionary<string, object?>
                    {
                        ["reasoning_effort"] = FalImageKeys.HighReasoningEffort,
                    },
                }));
            // The list is filled in one pass and assigned once, so the order of the Add calls is
            // the order of Models.
            Models = list;
        }

        /// <summary>Look up a registered model by its label; returns null if not found.</summary>
        public static FalModel? ByLabel(string label) =>
            Models.FirstOrDefault(m => m.Label == label);

        /// <summary>
        /// Pixel charge for one run of this model at the given detail tier.
        /// Free/local models cost nothing; the rest are priced by model id,
        /// some higher when the detail tier enables reasoning.
        /// </summary>
        public static int PixelCost(FalModel? model, DetailLevel detail)
        {
            // The Local flag decides this, not the price text: the first entry returns 0, while a
            // non-local model priced "free" still goes through the id tests below.
            if (model == null || model.Local)
            {
                return 0;
            }

            // Lower-casing makes the substring tests case-insensitive. For example, an id
            // containing "GPT" still matches the "gpt" test.
            string id = (model.ModelId ?? "").ToLowerInvariant();
            // This is false when the model has no parameters for this tier or the key is missing
            // or not a bool. It changes the result only in the "olm/claude" and "gpt" branches.
            bool reasoning = model.DetailFlag(detail, FalImageKeys.EnableReasoning);

            // The tests run in order and the first match wins, so an id containing two of these
            // fragments is charged by whichever test comes first.
            if (id.Contains("sam3"))
            {
                return 50; // 50px
            }

            if (id.Contains("4.5-split"))
            {
                return 50; // 50px
            }

            // For example, an id containing "3-to-2" returns 40 whatever the tier.
            if (id.Contains("3-to-2"))
            {
                return 40;
            }

            // The charge depends on the tier. For example, if the tier's EnableReasoning is true
            // the result is 50, otherwise 20.
            if (id.Contains("olm/claude"))
            {
                if (!reasoning)
                {
                    return 20; // 20px
                }

                return 50; // 50px
            }

            // This matches any id containing "gpt" after lower-casing. Without the reasoning flag
            // for the tier the result is 10; with it, 30.
            if (id.Contains("gpt"))
            {
                if (!reasoning)
                {
                    return 10;
                }

                return 30;
            }

            if (id.Contains("3-to-1"))
            {
                return 20;
            }

            // This test must stay ahead of the "efficient-viewy" test, because that fragment is
            // contained in this one. Swapped, an id with "better-efficient-viewy" would be charged
            // 30 instead of 10.
            if (id.Contains("better-efficient-viewy"))
            {
                return 10;
            }

            if (id.Contains("efficient-viewy"))
            {
                return 30;
            }

            // Both fragments give the same flat 30, whatever the tier.
            if (id.Contains("grok4.20") || id.Contains("gemini"))
            {
                return 30;
            }

            // Any non-local model whose id matches none of the fragments is charged 20.
            return 20;
        }

        /// <summary>
        /// Look up by label; falls back to the frontal default
        /// when the label is empty / unknown.
        /// </summary>
        public static FalModel ByLabelOrDefault(string label) => ByLabel(label) ?? Default;
    }
}
