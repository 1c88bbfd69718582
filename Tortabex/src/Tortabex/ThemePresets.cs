/*
 * Holds the built-in color presets and category tables for a Revit add-in, and converts
 * category-to-rule assignments and user presets to and from text. Presets names its group with a
 * value that is also a key of ThemeCategories. The category lists and CategoryIds tie category
 * names to Revit BuiltInCategory values, while DefaultCategoryAssignments and CategoryRuleOptions
 * give each category a rule group. EncodeAssignments and TryDecodeAssignments turn a
 * category-to-rule map into a short code laid out by EncodedCategories, and ValidateAssignments
 * checks maps both before encoding and when LoadUserPresets reads the JSON that SaveUserPresets
 * writes. The static constructor registers Presets once every static table is built, and the
 * helpers at the end adjust RGB triples in place by luminance.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Tortabex
{
    /// <summary>
    /// Being a static class, every member is shared process-wide. The two cache fields further down
    /// are filled on first use and never reset afterwards, so EncodedCategories and UserPresetsPath
    /// keep the values they had at their first read for as long as the process runs.
    /// </summary>
    public static class ThemePresets
    {
        /// <summary>
        /// Each key is a group value; every preset in Presets passes one of these keys as its first
        /// argument, and each ThemeCategory here gets two further bva.epy values. The collection
        /// initializer calls Add, so two keys that come out equal would throw during type
        /// initialization, and every later use of the class would then fail with
        /// TypeInitializationException. No preset names aRe or arT as its group, so those two
        /// entries have no members here; arT is also the group SaveUserPresets writes for a user
        /// preset whose Category is null.
        /// </summary>
        public static readonly Dictionary<string, ThemeCategory> ThemeCategories = new Dictionary<string, ThemeCategory>
        {
            { bva.epy.aRe(), new ThemeCategory(bva.epy.cD(), bva.epy.aSE()) },
            { bva.epy.aSe(), new ThemeCategory(bva.epy.aSF(), bva.epy.aSf()) },
            { bva.epy.aSG(), new ThemeCategory(bva.epy.aSg(), bva.epy.aSH()) },
            { bva.epy.aSh(), new ThemeCategory(bva.epy.aSI(), bva.epy.aSi()) },
            { bva.epy.aSJ(), new ThemeCategory(bva.epy.aSj(), bva.epy.aSK()) },
            { bva.epy.aSk(), new ThemeCategory(bva.epy.aSL(), bva.epy.aSl()) },
            { bva.epy.aSM(), new ThemeCategory(bva.epy.aSm(), bva.epy.aSN()) },
            { bva.epy.aSn(), new ThemeCategory(bva.epy.aSO(), bva.epy.aSo()) },
            { bva.epy.aSP(), new ThemeCategory(bva.epy.aSp(), bva.epy.aSQ()) },
            { bva.epy.aSq(), new ThemeCategory(bva.epy.aSR(), bva.epy.aSr()) },
            { bva.epy.aSS(), new ThemeCategory(bva.epy.aSs(), bva.epy.aST()) },
            { bva.epy.aSt(), new ThemeCategory(bva.epy.aSU(), bva.epy.aSu()) },
            { bva.epy.aSV(), new ThemeCategory(bva.epy.aSv(), bva.epy.aSW()) },
            { bva.epy.aSw(), new ThemeCategory(bva.epy.aSX(), bva.epy.aSx()) },
            { bva.epy.aSY(), new ThemeCategory(bva.epy.aSy(), bva.epy.aSZ()) },
            { bva.epy.aSz(), new ThemeCategory(bva.epy.aSm(), bva.epy.asA()) },
            { bva.epy.asa(), new ThemeCategory(bva.epy.asB(), bva.epy.asb()) },
            { bva.epy.asC(), new ThemeCategory(bva.epy.asc(), bva.epy.asD()) },
            { bva.epy.asd(), new ThemeCategory(bva.epy.asE(), bva.epy.ase()) },
            { bva.epy.asF(), new ThemeCategory(bva.epy.asf(), bva.epy.asG()) },
            { bva.epy.asg(), new ThemeCategory(bva.epy.asH(), bva.epy.ash()) },
            { bva.epy.asI(), new ThemeCategory(bva.epy.asi(), bva.epy.asJ()) },
            { bva.epy.asj(), new ThemeCategory(bva.epy.asK(), bva.epy.ask()) },
            { bva.epy.asL(), new ThemeCategory(bva.epy.asl(), bva.epy.asM()) },
            { bva.epy.asm(), new ThemeCategory(bva.epy.asN(), bva.epy.asn()) },
            { bva.epy.asO(), new ThemeCategory(bva.epy.aso(), bva.epy.asP()) },
            { bva.epy.asp(), new ThemeCategory(bva.epy.asQ(), bva.epy.asq()) },
            { bva.epy.asR(), new ThemeCategory(bva.epy.asr(), bva.epy.asS()) },
            { bva.epy.ass(), new ThemeCategory(bva.epy.asT(), bva.epy.ast()) },
            { bva.epy.asU(), new ThemeCategory(bva.epy.asu(), bva.epy.asV()) },
            { bva.epy.asv(), new ThemeCategory(bva.epy.asW(), bva.epy.asw()) },
            { bva.epy.arT(), new ThemeCategory(bva.epy.asX(), bva.epy.asx()) },
            { bva.epy.Bv(), new ThemeCategory(bva.epy.asY(), bva.epy.asy()) },
        };

        /// <summary>
        /// Keyed by preset value; each ColorPreset receives a group value that is a ThemeCategories
        /// key, one more bva.epy value, then four three-byte RGB arrays. In every entry the second
        /// array is 255,255,255. The last entry, keyed and grouped by Bv, repeats the four colors
        /// of the first entry exactly. As with ThemeCategories, two keys that come out equal make
        /// the initializer throw and leave the whole class unusable.
        /// </summary>
        public static readonly Dictionary<string, ColorPreset> Presets = new Dictionary<string, ColorPreset>
        {
            {
                bva.epy.asZ(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.asz(),
                    new byte[] { 149, 98, 98 },   // Softer Desaturated Red #956262 - more muted
                    new byte[] { 255, 255, 255 }, // Ceilings remain white
                    new byte[] { 215, 196, 196 }, // Lighter Red Grayscale #d7c4c4 - gentler tone
                    new byte[] { 140, 134, 134 }  // Warm Red-Gray #8c8686
                )
            },
            {
                bva.epy.aTA(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.aTa(),
                    new byte[] { 97, 121, 114 },  // Desaturated Blue-Green #617972
                    new byte[] { 255, 255, 255 }, // Ceilings remain untinted
                    new byte[] { 187, 218, 208 }, // Brightened from 157,183,176 for visibility
                    new byte[] { 117, 134, 129 }  // Desaturated sage surface #758681
                )
            },
            {
                bva.epy.aTB(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.aTb(),
                    new byte[] { 117, 105, 129 }, // Desaturated Purple #756981
                    new byte[] { 255, 255, 255 }, // Ceilings remain untinted
                    new byte[] { 209, 198, 220 }, // Brightened from 181,168,189 for visibility
                    new byte[] { 129, 123, 135 }  // Warm grayish-lavender surface #817b87
                )
            },
            {
                bva.epy.aTC(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.aTc(),
                    new byte[] { 137, 105, 94 },  // Desaturated Dusty Mauve #89695E
                    new byte[] { 255, 255, 255 }, // Ceilings remain untinted
                    new byte[] { 238, 198, 182 }, // Brightened from 217,179,159 for visibility
                    new byte[] { 147, 126, 116 }  // Warm muted tan surface, less brown #937e74
                )
            },
            {
                bva.epy.aTD(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.aTd(),
                    new byte[] { 88, 112, 126 },  // Desaturated Steel Blue #58707E
                    new byte[] { 255, 255, 255 }, // Ceilings white
                    new byte[] { 191, 216, 231 }, // Brightened from 161,189,207 for visibility
                    new byte[] { 119, 133, 141 }  // Soft blue-gray surface #77858d
                )
            },
            {
                bva.epy.aTE(),
                new ColorPreset(
                    bva.epy.aSe(),
                    bva.epy.aTe(),
                    new byte[] { 126, 116, 94 },  // Desaturated Taupe #7E745E
                    new byte[] { 255, 255, 255 }, // Ceilings white
                    new byte[] { 240, 220, 180 }, // Brightened from 207,186,157 for visibility
                    new byte[] { 147, 138, 117 }  // Warm sandy taupe surface #938a75
                )
            },
            {
                bva.epy.aTF(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTf(),
                    new byte[] { 149, 87, 75 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 180, 165 },
                    new byte[] { 153, 117, 110 }
                )
            },
            {
                bva.epy.aTG(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTg(),
                    new byte[] { 75, 135, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 160, 240, 220 }, // Brightened for visibility
                    new byte[] { 106, 146, 135 }
                )
            },
            {
                bva.epy.aTH(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTh(),
                    new byte[] { 130, 104, 144 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 220, 190, 235 }, // Brightened for visibility
                    new byte[] { 136, 122, 144 }
                )
            },
            {
                bva.epy.aTI(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTi(),
                    new byte[] { 149, 105, 57 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 200, 130 },
                    new byte[] { 153, 128, 93 }
                )
            },
            {
                bva.epy.aTJ(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTj(),
                    new byte[] { 70, 117, 149 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 160, 220, 255 },
                    new byte[] { 108, 136, 153 }
                )
            },
            {
                bva.epy.aTK(),
                new ColorPreset(
                    bva.epy.aSG(),
                    bva.epy.aTk(),
                    new byte[] { 120, 108, 56 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 240, 160 },
                    new byte[] { 120, 120, 107 }
                )
            },
            {
                bva.epy.aTL(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTl(),
                    new byte[] { 145, 97, 72 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 228, 205, 190 },
                    new byte[] { 136, 118, 105 }
                )
            },
            {
                bva.epy.aTM(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTm(),
                    new byte[] { 90, 120, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 208, 194 },
                    new byte[] { 114, 124, 114 }
                )
            },
            {
                bva.epy.aTN(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTn(),
                    new byte[] { 123, 110, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 219, 204, 180 },
                    new byte[] { 135, 126, 112 }
                )
            },
            {
                bva.epy.aTO(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTo(),
                    new byte[] { 105, 100, 92 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 211, 208, 205 },
                    new byte[] { 125, 123, 119 }
                )
            },
            {
                bva.epy.aTP(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTp(),
                    new byte[] { 105, 113, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 213, 194 },
                    new byte[] { 121, 125, 112 }
                )
            },
            {
                bva.epy.aTQ(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTq(),
                    new byte[] { 145, 81, 48 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 232, 194, 171 },
                    new byte[] { 138, 112, 92 }
                )
            },
            {
                bva.epy.aTR(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTr(),
                    new byte[] { 70, 100, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 207, 200 },
                    new byte[] { 108, 118, 112 }
                )
            },
            {
                bva.epy.aTS(),
                new ColorPreset(
                    bva.epy.aSh(),
                    bva.epy.aTs(),
                    new byte[] { 130, 110, 78 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 227, 204, 173 },
                    new byte[] { 139, 126, 108 }
                )
            },
            {
                bva.epy.aTT(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTt(),
                    new byte[] { 70, 120, 150 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 185, 208, 223 },
                    new byte[] { 111, 126, 137 }
                )
            },
            {
                bva.epy.aTU(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTu(),
                    new byte[] { 64, 130, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 178, 221, 221 },
                    new byte[] { 109, 135, 135 }
                )
            },
            {
                bva.epy.aTV(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTv(),
                    new byte[] { 54, 126, 162 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 180, 213, 232 },
                    new byte[] { 105, 125, 140 }
                )
            },
            {
                bva.epy.aTW(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTw(),
                    new byte[] { 50, 70, 100 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 206, 212, 220 },
                    new byte[] { 108, 115, 125 }
                )
            },
            {
                bva.epy.aTX(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTx(),
                    new byte[] { 57, 137, 145 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 172, 226, 233 },
                    new byte[] { 104, 137, 141 }
                )
            },
            {
                bva.epy.aTY(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTy(),
                    new byte[] { 72, 116, 123 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 184, 215, 221 },
                    new byte[] { 111, 130, 133 }
                )
            },
            {
                bva.epy.aTZ(),
                new ColorPreset(
                    bva.epy.aSJ(),
                    bva.epy.aTz(),
                    new byte[] { 80, 100, 120 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 211, 218 },
                    new byte[] { 115, 121, 127 }
                )
            },
            {
                bva.epy.atA(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.ata(),
                    new byte[] { 160, 101, 57 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 245, 202, 166 },
                    new byte[] { 148, 122, 98 }
                )
            },
            {
                bva.epy.atB(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.atb(),
                    new byte[] { 130, 104, 51 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 204, 141 },
                    new byte[] { 144, 126, 92 }
                )
            },
            {
                bva.epy.atC(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.atc(),
                    new byte[] { 150, 97, 97 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 250, 190, 190 },
                    new byte[] { 152, 123, 123 }
                )
            },
            {
                bva.epy.atD(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.atd(),
                    new byte[] { 130, 94, 43 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 226, 196, 154 },
                    new byte[] { 139, 119, 88 }
                )
            },
            {
                bva.epy.atE(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.ate(),
                    new byte[] { 135, 90, 135 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 199, 218 },
                    new byte[] { 129, 116, 129 }
                )
            },
            {
                bva.epy.atF(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.atf(),
                    new byte[] { 186, 81, 56 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 251, 184, 160 },
                    new byte[] { 152, 113, 98 }
                )
            },
            {
                bva.epy.atG(),
                new ColorPreset(
                    bva.epy.aSk(),
                    bva.epy.atg(),
                    new byte[] { 162, 72, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 232, 190, 194 },
                    new byte[] { 140, 110, 114 }
                )
            },
            {
                bva.epy.atH(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.ath(),
                    new byte[] { 105, 108, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 220, 222, 225 },
                    new byte[] { 128, 131, 135 }
                )
            },
            {
                bva.epy.atI(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.ati(),
                    new byte[] { 90, 117, 135 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 199, 213, 223 },
                    new byte[] { 116, 125, 133 }
                )
            },
            {
                bva.epy.atJ(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.atj(),
                    new byte[] { 72, 113, 113 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 216, 216 },
                    new byte[] { 112, 128, 128 }
                )
            },
            {
                bva.epy.atK(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.atk(),
                    new byte[] { 117, 110, 101 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 225, 215, 200 },
                    new byte[] { 139, 133, 125 }
                )
            },
            {
                bva.epy.atL(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.atl(),
                    new byte[] { 100, 105, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 205, 207, 208 },
                    new byte[] { 121, 123, 124 }
                )
            },
            {
                bva.epy.atM(),
                new ColorPreset(
                    bva.epy.aSM(),
                    bva.epy.atm(),
                    new byte[] { 60, 70, 85 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 212, 216 },
                    new byte[] { 111, 115, 121 }
                )
            },
            {
                bva.epy.atN(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.atn(),
                    new byte[] { 87, 94, 101 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 202, 208 },
                    new byte[] { 95, 109, 119 }
                )
            },
            {
                bva.epy.atO(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.ato(),
                    new byte[] { 101, 94, 87 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 210, 200, 190 },
                    new byte[] { 122, 114, 105 }
                )
            },
            {
                bva.epy.atP(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.atp(),
                    new byte[] { 90, 95, 100 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 211, 213 },
                    new byte[] { 129, 130, 130 }
                )
            },
            {
                bva.epy.atQ(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.atq(),
                    new byte[] { 60, 60, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 200, 200, 200 },
                    new byte[] { 109, 109, 109 }
                )
            },
            {
                bva.epy.atR(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.atr(),
                    new byte[] { 117, 112, 108 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 212, 208, 205 },
                    new byte[] { 128, 125, 123 }
                )
            },
            {
                bva.epy.atS(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.ats(),
                    new byte[] { 113, 113, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 204, 208 },
                    new byte[] { 126, 126, 129 }
                )
            },
            {
                bva.epy.atT(),
                new ColorPreset(
                    bva.epy.aSn(),
                    bva.epy.att(),
                    new byte[] { 108, 112, 116 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 200, 203, 207 },
                    new byte[] { 128, 129, 131 }
                )
            },
            {
                bva.epy.atU(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.atu(),
                    new byte[] { 80, 85, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 199, 201, 205 },
                    new byte[] { 116, 117, 119 }
                )
            },
            {
                bva.epy.atV(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.atv(),
                    new byte[] { 100, 70, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 200, 193 },
                    new byte[] { 124, 109, 101 }
                )
            },
            {
                bva.epy.atW(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.atw(),
                    new byte[] { 50, 50, 50 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 208, 208 },
                    new byte[] { 111, 111, 111 }
                )
            },
            {
                bva.epy.atX(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.atx(),
                    new byte[] { 130, 100, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 222, 207, 196 },
                    new byte[] { 128, 116, 105 }
                )
            },
            {
                bva.epy.atY(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.aty(),
                    new byte[] { 140, 90, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 222, 204, 194 },
                    new byte[] { 128, 112, 104 }
                )
            },
            {
                bva.epy.atZ(),
                new ColorPreset(
                    bva.epy.aSP(),
                    bva.epy.atz(),
                    new byte[] { 70, 75, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 205, 207 },
                    new byte[] { 112, 114, 116 }
                )
            },
            {
                bva.epy.aUA(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUa(),
                    new byte[] { 130, 108, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 219, 204, 180 },
                    new byte[] { 135, 126, 111 }
                )
            },
            {
                bva.epy.aUB(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUb(),
                    new byte[] { 113, 117, 121 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 208, 212 },
                    new byte[] { 127, 129, 132 }
                )
            },
            {
                bva.epy.aUC(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUc(),
                    new byte[] { 120, 60, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 193, 196 },
                    new byte[] { 127, 104, 108 }
                )
            },
            {
                bva.epy.aUD(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUd(),
                    new byte[] { 40, 100, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 189, 211, 204 },
                    new byte[] { 100, 120, 112 }
                )
            },
            {
                bva.epy.aUE(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUe(),
                    new byte[] { 40, 70, 120 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 203, 212, 226 },
                    new byte[] { 107, 118, 130 }
                )
            },
            {
                bva.epy.aUF(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUf(),
                    new byte[] { 140, 50, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 226, 189, 193 },
                    new byte[] { 132, 100, 104 }
                )
            },
            {
                bva.epy.aUG(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUg(),
                    new byte[] { 40, 40, 45 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 203, 203, 205 },
                    new byte[] { 107, 107, 109 }
                )
            },
            {
                bva.epy.aUH(),
                new ColorPreset(
                    bva.epy.aSq(),
                    bva.epy.aUh(),
                    new byte[] { 123, 107, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 223, 208, 184 },
                    new byte[] { 138, 129, 114 }
                )
            },
            {
                bva.epy.aUI(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUi(),
                    new byte[] { 174, 94, 87 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 188, 180 },
                    new byte[] { 153, 120, 115 }
                )
            },
            {
                bva.epy.aUJ(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUj(),
                    new byte[] { 64, 137, 105 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 172, 221, 199 },
                    new byte[] { 104, 135, 121 }
                )
            },
            {
                bva.epy.aUK(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUk(),
                    new byte[] { 150, 90, 104 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 250, 180, 195 },
                    new byte[] { 152, 119, 126 }
                )
            },
            {
                bva.epy.aUL(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUl(),
                    new byte[] { 56, 121, 162 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 185, 218, 242 },
                    new byte[] { 106, 129, 146 }
                )
            },
            {
                bva.epy.aUM(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUm(),
                    new byte[] { 97, 130, 51 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 227, 149 },
                    new byte[] { 123, 139, 97 }
                )
            },
            {
                bva.epy.aUN(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUn(),
                    new byte[] { 180, 72, 126 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 242, 190, 213 },
                    new byte[] { 146, 110, 125 }
                )
            },
            {
                bva.epy.aUO(),
                new ColorPreset(
                    bva.epy.aSS(),
                    bva.epy.aUo(),
                    new byte[] { 130, 80, 180 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 190, 232 },
                    new byte[] { 123, 110, 140 }
                )
            },
            {
                bva.epy.aUP(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUp(),
                    new byte[] { 100, 100, 100 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 208, 208 },
                    new byte[] { 129, 129, 129 }
                )
            },
            {
                bva.epy.aUQ(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUq(),
                    new byte[] { 80, 100, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 205, 218 },
                    new byte[] { 114, 122, 131 }
                )
            },
            {
                bva.epy.aUR(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUr(),
                    new byte[] { 70, 100, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 216, 204 },
                    new byte[] { 117, 127, 117 }
                )
            },
            {
                bva.epy.aUS(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUs(),
                    new byte[] { 90, 70, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 211, 204, 196 },
                    new byte[] { 122, 116, 110 }
                )
            },
            {
                bva.epy.aUT(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUt(),
                    new byte[] { 90, 70, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 207, 200, 216 },
                    new byte[] { 119, 113, 126 }
                )
            },
            {
                bva.epy.aUU(),
                new ColorPreset(
                    bva.epy.aSt(),
                    bva.epy.aUu(),
                    new byte[] { 120, 70, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 222, 200, 200 },
                    new byte[] { 131, 114, 114 }
                )
            },
            {
                bva.epy.aUV(),
                new ColorPreset(
                    bva.epy.aSV(),
                    bva.epy.aUv(),
                    new byte[] { 140, 105, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 250, 210, 220 },
                    new byte[] { 152, 132, 136 }
                )
            },
            {
                bva.epy.aUW(),
                new ColorPreset(
                    bva.epy.aSV(),
                    bva.epy.aUw(),
                    new byte[] { 87, 130, 72 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 180, 219, 165 },
                    new byte[] { 114, 135, 105 }
                )
            },
            {
                bva.epy.aUX(),
                new ColorPreset(
                    bva.epy.aSV(),
                    bva.epy.aUx(),
                    new byte[] { 178, 81, 113 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 248, 191, 208 },
                    new byte[] { 150, 117, 128 }
                )
            },
            {
                bva.epy.aUY(),
                new ColorPreset(
                    bva.epy.aSV(),
                    bva.epy.aUy(),
                    new byte[] { 140, 123, 45 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 250, 230, 120 },
                    new byte[] { 151, 141, 90 }
                )
            },
            {
                bva.epy.aUZ(),
                new ColorPreset(
                    bva.epy.aSV(),
                    bva.epy.aUz(),
                    new byte[] { 117, 97, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 219, 200, 231 },
                    new byte[] { 135, 125, 141 }
                )
            },
            {
                bva.epy.auA(),
                new ColorPreset(
                    bva.epy.aSw(),
                    bva.epy.aua(),
                    new byte[] { 129, 117, 93 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 240, 220, 190 },
                    new byte[] { 146, 136, 122 }
                )
            },
            {
                bva.epy.auB(),
                new ColorPreset(
                    bva.epy.aSw(),
                    bva.epy.aub(),
                    new byte[] { 64, 117, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 165, 219, 235 },
                    new byte[] { 105, 134, 143 }
                )
            },
            {
                bva.epy.auC(),
                new ColorPreset(
                    bva.epy.aSw(),
                    bva.epy.auc(),
                    new byte[] { 167, 72, 87 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 251, 184, 196 },
                    new byte[] { 151, 113, 121 }
                )
            },
            {
                bva.epy.auD(),
                new ColorPreset(
                    bva.epy.aSw(),
                    bva.epy.aud(),
                    new byte[] { 57, 130, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 157, 235, 219 },
                    new byte[] { 101, 143, 134 }
                )
            },
            {
                bva.epy.auE(),
                new ColorPreset(
                    bva.epy.aSw(),
                    bva.epy.aue(),
                    new byte[] { 145, 117, 40 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 220, 110 },
                    new byte[] { 153, 136, 84 }
                )
            },
            {
                bva.epy.auF(),
                new ColorPreset(
                    bva.epy.aSY(),
                    bva.epy.auf(),
                    new byte[] { 153, 87, 43 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 242, 191, 154 },
                    new byte[] { 146, 117, 92 }
                )
            },
            {
                bva.epy.auG(),
                new ColorPreset(
                    bva.epy.aSY(),
                    bva.epy.aug(),
                    new byte[] { 180, 80, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 237, 200, 189 },
                    new byte[] { 140, 112, 100 }
                )
            },
            {
                bva.epy.auH(),
                new ColorPreset(
                    bva.epy.aSY(),
                    bva.epy.auh(),
                    new byte[] { 130, 104, 45 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 204, 134 },
                    new byte[] { 143, 126, 89 }
                )
            },
            {
                bva.epy.auI(),
                new ColorPreset(
                    bva.epy.aSY(),
                    bva.epy.aui(),
                    new byte[] { 160, 70, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 230, 196, 200 },
                    new byte[] { 135, 108, 112 }
                )
            },
            {
                bva.epy.auJ(),
                new ColorPreset(
                    bva.epy.aSY(),
                    bva.epy.auj(),
                    new byte[] { 130, 90, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 222, 207, 196 },
                    new byte[] { 128, 116, 105 }
                )
            },
            {
                bva.epy.auK(),
                new ColorPreset(
                    bva.epy.aSz(),
                    bva.epy.auk(),
                    new byte[] { 117, 119, 123 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 230, 232, 235 },
                    new byte[] { 141, 143, 144 }
                )
            },
            {
                bva.epy.auL(),
                new ColorPreset(
                    bva.epy.aSz(),
                    bva.epy.aul(),
                    new byte[] { 90, 117, 137 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 180, 210, 235 },
                    new byte[] { 117, 132, 144 }
                )
            },
            {
                bva.epy.auM(),
                new ColorPreset(
                    bva.epy.aSz(),
                    bva.epy.aum(),
                    new byte[] { 80, 110, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 216, 207 },
                    new byte[] { 115, 126, 119 }
                )
            },
            {
                bva.epy.auN(),
                new ColorPreset(
                    bva.epy.aSz(),
                    bva.epy.aun(),
                    new byte[] { 108, 112, 119 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 210, 216 },
                    new byte[] { 129, 130, 134 }
                )
            },
            {
                bva.epy.auO(),
                new ColorPreset(
                    bva.epy.aSz(),
                    bva.epy.auo(),
                    new byte[] { 140, 70, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 226, 200, 204 },
                    new byte[] { 132, 112, 115 }
                )
            },
            {
                bva.epy.auP(),
                new ColorPreset(
                    bva.epy.asa(),
                    bva.epy.aup(),
                    new byte[] { 140, 110, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 250, 215, 220 },
                    new byte[] { 152, 134, 136 }
                )
            },
            {
                bva.epy.auQ(),
                new ColorPreset(
                    bva.epy.asa(),
                    bva.epy.auq(),
                    new byte[] { 108, 123, 94 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 212, 180 },
                    new byte[] { 123, 132, 114 }
                )
            },
            {
                bva.epy.auR(),
                new ColorPreset(
                    bva.epy.asa(),
                    bva.epy.aur(),
                    new byte[] { 60, 80, 120 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 204, 218 },
                    new byte[] { 110, 116, 127 }
                )
            },
            {
                bva.epy.auS(),
                new ColorPreset(
                    bva.epy.asa(),
                    bva.epy.aus(),
                    new byte[] { 101, 116, 87 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 202, 215, 191 },
                    new byte[] { 122, 130, 114 }
                )
            },
            {
                bva.epy.auT(),
                new ColorPreset(
                    bva.epy.asa(),
                    bva.epy.aut(),
                    new byte[] { 180, 60, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 237, 193, 193 },
                    new byte[] { 141, 106, 106 }
                )
            },
            {
                bva.epy.auU(),
                new ColorPreset(
                    bva.epy.asC(),
                    bva.epy.auu(),
                    new byte[] { 63, 117, 162 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 185, 213, 232 },
                    new byte[] { 109, 127, 140 }
                )
            },
            {
                bva.epy.auV(),
                new ColorPreset(
                    bva.epy.asC(),
                    bva.epy.auv(),
                    new byte[] { 145, 89, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 232, 199, 185 },
                    new byte[] { 140, 116, 104 }
                )
            },
            {
                bva.epy.auW(),
                new ColorPreset(
                    bva.epy.asC(),
                    bva.epy.auw(),
                    new byte[] { 116, 101, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 215, 202, 226 },
                    new byte[] { 130, 122, 137 }
                )
            },
            {
                bva.epy.auX(),
                new ColorPreset(
                    bva.epy.asC(),
                    bva.epy.aux(),
                    new byte[] { 101, 108, 72 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 202, 208, 178 },
                    new byte[] { 122, 126, 107 }
                )
            },
            {
                bva.epy.auY(),
                new ColorPreset(
                    bva.epy.asC(),
                    bva.epy.auy(),
                    new byte[] { 145, 81, 48 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 232, 194, 176 },
                    new byte[] { 138, 112, 96 }
                )
            },
            {
                bva.epy.auZ(),
                new ColorPreset(
                    bva.epy.asd(),
                    bva.epy.auz(),
                    new byte[] { 81, 108, 135 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 208, 223 },
                    new byte[] { 113, 124, 134 }
                )
            },
            {
                bva.epy.aVA(),
                new ColorPreset(
                    bva.epy.asd(),
                    bva.epy.aVa(),
                    new byte[] { 140, 117, 45 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 220, 120 },
                    new byte[] { 152, 136, 90 }
                )
            },
            {
                bva.epy.aVB(),
                new ColorPreset(
                    bva.epy.asd(),
                    bva.epy.aVb(),
                    new byte[] { 123, 126, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 225, 227, 230 },
                    new byte[] { 139, 139, 141 }
                )
            },
            {
                bva.epy.aVC(),
                new ColorPreset(
                    bva.epy.asd(),
                    bva.epy.aVc(),
                    new byte[] { 129, 105, 72 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 223, 208, 190 },
                    new byte[] { 133, 123, 109 }
                )
            },
            {
                bva.epy.aVD(),
                new ColorPreset(
                    bva.epy.asd(),
                    bva.epy.aVd(),
                    new byte[] { 97, 113, 97 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 205, 196 },
                    new byte[] { 119, 124, 119 }
                )
            },
            {
                bva.epy.aVE(),
                new ColorPreset(
                    bva.epy.asF(),
                    bva.epy.aVe(),
                    new byte[] { 160, 94, 43 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 245, 196, 154 },
                    new byte[] { 147, 119, 91 }
                )
            },
            {
                bva.epy.aVF(),
                new ColorPreset(
                    bva.epy.asF(),
                    bva.epy.aVf(),
                    new byte[] { 72, 121, 121 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 218, 218 },
                    new byte[] { 113, 128, 128 }
                )
            },
            {
                bva.epy.aVG(),
                new ColorPreset(
                    bva.epy.asF(),
                    bva.epy.aVg(),
                    new byte[] { 105, 113, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 213, 185 },
                    new byte[] { 121, 125, 104 }
                )
            },
            {
                bva.epy.aVH(),
                new ColorPreset(
                    bva.epy.asF(),
                    bva.epy.aVh(),
                    new byte[] { 130, 104, 38 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 204, 126 },
                    new byte[] { 143, 126, 84 }
                )
            },
            {
                bva.epy.aVI(),
                new ColorPreset(
                    bva.epy.asF(),
                    bva.epy.aVi(),
                    new byte[] { 160, 90, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 230, 204, 189 },
                    new byte[] { 135, 114, 100 }
                )
            },
            {
                bva.epy.aVJ(),
                new ColorPreset(
                    bva.epy.asg(),
                    bva.epy.aVj(),
                    new byte[] { 130, 108, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 226, 208, 172 },
                    new byte[] { 137, 126, 104 }
                )
            },
            {
                bva.epy.aVK(),
                new ColorPreset(
                    bva.epy.asg(),
                    bva.epy.aVk(),
                    new byte[] { 50, 120, 100 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 193, 218, 209 },
                    new byte[] { 104, 124, 115 }
                )
            },
            {
                bva.epy.aVL(),
                new ColorPreset(
                    bva.epy.asg(),
                    bva.epy.aVl(),
                    new byte[] { 40, 60, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 203, 208, 217 },
                    new byte[] { 110, 115, 123 }
                )
            },
            {
                bva.epy.aVM(),
                new ColorPreset(
                    bva.epy.asg(),
                    bva.epy.aVm(),
                    new byte[] { 110, 50, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 224, 203, 206 },
                    new byte[] { 127, 105, 108 }
                )
            },
            {
                bva.epy.aVN(),
                new ColorPreset(
                    bva.epy.asg(),
                    bva.epy.aVn(),
                    new byte[] { 121, 89, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 199, 185 },
                    new byte[] { 129, 116, 104 }
                )
            },
            {
                bva.epy.aVO(),
                new ColorPreset(
                    bva.epy.asI(),
                    bva.epy.aVo(),
                    new byte[] { 84, 130, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 170, 220, 220 },
                    new byte[] { 111, 136, 136 }
                )
            },
            {
                bva.epy.aVP(),
                new ColorPreset(
                    bva.epy.asI(),
                    bva.epy.aVp(),
                    new byte[] { 101, 123, 101 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 192, 212, 192 },
                    new byte[] { 120, 132, 120 }
                )
            },
            {
                bva.epy.aVQ(),
                new ColorPreset(
                    bva.epy.asI(),
                    bva.epy.aVq(),
                    new byte[] { 110, 104, 123 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 212, 204, 223 },
                    new byte[] { 130, 126, 138 }
                )
            },
            {
                bva.epy.aVR(),
                new ColorPreset(
                    bva.epy.asI(),
                    bva.epy.aVr(),
                    new byte[] { 117, 110, 100 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 210, 200, 185 },
                    new byte[] { 131, 126, 118 }
                )
            },
            {
                bva.epy.aVS(),
                new ColorPreset(
                    bva.epy.asI(),
                    bva.epy.aVs(),
                    new byte[] { 90, 117, 104 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 192, 216, 204 },
                    new byte[] { 120, 133, 126 }
                )
            },
            {
                bva.epy.aVT(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVt(),
                    new byte[] { 48, 113, 162 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 180, 213, 242 },
                    new byte[] { 105, 125, 144 }
                )
            },
            {
                bva.epy.aVU(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVu(),
                    new byte[] { 57, 130, 87 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 172, 226, 196 },
                    new byte[] { 104, 136, 119 }
                )
            },
            {
                bva.epy.aVV(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVv(),
                    new byte[] { 105, 113, 121 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 196, 202, 208 },
                    new byte[] { 123, 125, 129 }
                )
            },
            {
                bva.epy.aVW(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVw(),
                    new byte[] { 126, 72, 162 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 213, 190, 232 },
                    new byte[] { 125, 110, 140 }
                )
            },
            {
                bva.epy.aVX(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVx(),
                    new byte[] { 50, 55, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 206, 207, 208 },
                    new byte[] { 111, 113, 114 }
                )
            },
            {
                bva.epy.aVY(),
                new ColorPreset(
                    bva.epy.asj(),
                    bva.epy.aVy(),
                    new byte[] { 140, 129, 34 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 235, 100 },
                    new byte[] { 153, 144, 81 }
                )
            },
            {
                bva.epy.aVZ(),
                new ColorPreset(
                    bva.epy.asL(),
                    bva.epy.aVz(),
                    new byte[] { 144, 104, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 240, 195, 200 },
                    new byte[] { 146, 124, 128 }
                )
            },
            {
                bva.epy.avA(),
                new ColorPreset(
                    bva.epy.asL(),
                    bva.epy.ava(),
                    new byte[] { 70, 110, 150 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 185, 205, 223 },
                    new byte[] { 109, 122, 134 }
                )
            },
            {
                bva.epy.avB(),
                new ColorPreset(
                    bva.epy.asL(),
                    bva.epy.avb(),
                    new byte[] { 126, 99, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 205, 192 },
                    new byte[] { 129, 121, 111 }
                )
            },
            {
                bva.epy.avC(),
                new ColorPreset(
                    bva.epy.asL(),
                    bva.epy.avc(),
                    new byte[] { 130, 130, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 235, 235 },
                    new byte[] { 144, 144, 144 }
                )
            },
            {
                bva.epy.avD(),
                new ColorPreset(
                    bva.epy.asL(),
                    bva.epy.avd(),
                    new byte[] { 160, 70, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 233, 200, 200 },
                    new byte[] { 137, 112, 112 }
                )
            },
            {
                bva.epy.avE(),
                new ColorPreset(
                    bva.epy.asm(),
                    bva.epy.ave(),
                    new byte[] { 72, 113, 145 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 216, 232 },
                    new byte[] { 114, 129, 140 }
                )
            },
            {
                bva.epy.avF(),
                new ColorPreset(
                    bva.epy.asm(),
                    bva.epy.avf(),
                    new byte[] { 99, 100, 104 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 237, 240 },
                    new byte[] { 120, 120, 120 }
                )
            },
            {
                bva.epy.avG(),
                new ColorPreset(
                    bva.epy.asm(),
                    bva.epy.avg(),
                    new byte[] { 87, 123, 108 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 180, 212, 196 },
                    new byte[] { 114, 130, 123 }
                )
            },
            {
                bva.epy.avH(),
                new ColorPreset(
                    bva.epy.asm(),
                    bva.epy.avh(),
                    new byte[] { 117, 110, 104 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 210, 200, 190 },
                    new byte[] { 132, 127, 122 }
                )
            },
            {
                bva.epy.avI(),
                new ColorPreset(
                    bva.epy.asm(),
                    bva.epy.avi(),
                    new byte[] { 110, 104, 120 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 212, 204, 219 },
                    new byte[] { 130, 126, 135 }
                )
            },
            {
                bva.epy.avJ(),
                new ColorPreset(
                    bva.epy.asO(),
                    bva.epy.avj(),
                    new byte[] { 72, 117, 153 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 190, 211, 228 },
                    new byte[] { 112, 126, 137 }
                )
            },
            {
                bva.epy.avK(),
                new ColorPreset(
                    bva.epy.asO(),
                    bva.epy.avk(),
                    new byte[] { 70, 100, 80 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 200, 211, 204 },
                    new byte[] { 112, 121, 115 }
                )
            },
            {
                bva.epy.avL(),
                new ColorPreset(
                    bva.epy.asO(),
                    bva.epy.avl(),
                    new byte[] { 126, 108, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 208, 199 },
                    new byte[] { 129, 123, 116 }
                )
            },
            {
                bva.epy.avM(),
                new ColorPreset(
                    bva.epy.asO(),
                    bva.epy.avm(),
                    new byte[] { 160, 101, 72 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 247, 196, 165 },
                    new byte[] { 149, 123, 105 }
                )
            },
            {
                bva.epy.avN(),
                new ColorPreset(
                    bva.epy.asO(),
                    bva.epy.avn(),
                    new byte[] { 81, 113, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 199, 216, 199 },
                    new byte[] { 116, 128, 116 }
                )
            },
            {
                bva.epy.avO(),
                new ColorPreset(
                    bva.epy.asp(),
                    bva.epy.avo(),
                    new byte[] { 123, 105, 68 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 224, 208, 181 },
                    new byte[] { 135, 126, 110 }
                )
            },
            {
                bva.epy.avP(),
                new ColorPreset(
                    bva.epy.asp(),
                    bva.epy.avp(),
                    new byte[] { 50, 75, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 193, 201, 216 },
                    new byte[] { 106, 114, 126 }
                )
            },
            {
                bva.epy.avQ(),
                new ColorPreset(
                    bva.epy.asp(),
                    bva.epy.avq(),
                    new byte[] { 72, 130, 137 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 165, 219, 227 },
                    new byte[] { 106, 134, 137 }
                )
            },
            {
                bva.epy.avR(),
                new ColorPreset(
                    bva.epy.asp(),
                    bva.epy.avr(),
                    new byte[] { 130, 90, 120 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 213, 194, 208 },
                    new byte[] { 125, 112, 121 }
                )
            },
            {
                bva.epy.avS(),
                new ColorPreset(
                    bva.epy.asp(),
                    bva.epy.avs(),
                    new byte[] { 123, 117, 110 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 220, 210, 200 },
                    new byte[] { 136, 132, 127 }
                )
            },
            {
                bva.epy.avT(),
                new ColorPreset(
                    bva.epy.asR(),
                    bva.epy.avt(),
                    new byte[] { 99, 103, 108 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 199, 202, 205 },
                    new byte[] { 121, 123, 126 }
                )
            },
            {
                bva.epy.avU(),
                new ColorPreset(
                    bva.epy.asR(),
                    bva.epy.avu(),
                    new byte[] { 80, 85, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 207, 209, 211 },
                    new byte[] { 119, 120, 122 }
                )
            },
            {
                bva.epy.avV(),
                new ColorPreset(
                    bva.epy.asR(),
                    bva.epy.avv(),
                    new byte[] { 117, 108, 99 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 208, 202, 196 },
                    new byte[] { 126, 122, 119 }
                )
            },
            {
                bva.epy.avW(),
                new ColorPreset(
                    bva.epy.asR(),
                    bva.epy.avw(),
                    new byte[] { 117, 123, 126 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 220, 225, 228 },
                    new byte[] { 136, 139, 141 }
                )
            },
            {
                bva.epy.avX(),
                new ColorPreset(
                    bva.epy.asR(),
                    bva.epy.avx(),
                    new byte[] { 121, 105, 81 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 215, 202, 184 },
                    new byte[] { 130, 122, 111 }
                )
            },
            {
                bva.epy.avY(),
                new ColorPreset(
                    bva.epy.ass(),
                    bva.epy.avy(),
                    new byte[] { 130, 120, 107 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 230, 215, 195 },
                    new byte[] { 141, 134, 123 }
                )
            },
            {
                bva.epy.avZ(),
                new ColorPreset(
                    bva.epy.ass(),
                    bva.epy.avz(),
                    new byte[] { 90, 110, 90 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 194, 205, 194 },
                    new byte[] { 114, 122, 114 }
                )
            },
            {
                bva.epy.aWA(),
                new ColorPreset(
                    bva.epy.ass(),
                    bva.epy.aWa(),
                    new byte[] { 110, 60, 70 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 216, 193, 196 },
                    new byte[] { 124, 104, 108 }
                )
            },
            {
                bva.epy.aWB(),
                new ColorPreset(
                    bva.epy.ass(),
                    bva.epy.aWb(),
                    new byte[] { 126, 99, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 218, 205, 213 },
                    new byte[] { 129, 119, 125 }
                )
            },
            {
                bva.epy.aWC(),
                new ColorPreset(
                    bva.epy.ass(),
                    bva.epy.aWc(),
                    new byte[] { 80, 110, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 190, 205, 213 },
                    new byte[] { 110, 121, 127 }
                )
            },
            {
                bva.epy.aWD(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWd(),
                    new byte[] { 180, 60, 60 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 237, 193, 193 },
                    new byte[] { 141, 106, 106 }
                )
            },
            {
                bva.epy.aWE(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWe(),
                    new byte[] { 145, 116, 50 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 208, 141 },
                    new byte[] { 144, 129, 93 }
                )
            },
            {
                bva.epy.aWF(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWf(),
                    new byte[] { 123, 105, 117 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 210, 225 },
                    new byte[] { 144, 131, 139 }
                )
            },
            {
                bva.epy.aWG(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWg(),
                    new byte[] { 167, 87, 28 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 251, 196, 148 },
                    new byte[] { 151, 120, 89 }
                )
            },
            {
                bva.epy.aWH(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWh(),
                    new byte[] { 135, 110, 113 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 245, 215, 220 },
                    new byte[] { 148, 134, 136 }
                )
            },
            {
                bva.epy.aWI(),
                new ColorPreset(
                    bva.epy.asU(),
                    bva.epy.aWi(),
                    new byte[] { 156, 97, 64 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 255, 190, 140 },
                    new byte[] { 153, 123, 96 }
                )
            },
            {
                bva.epy.aWJ(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWj(),
                    new byte[] { 137, 97, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 190, 225 },
                    new byte[] { 144, 122, 139 }
                )
            },
            {
                bva.epy.aWK(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWk(),
                    new byte[] { 100, 60, 140 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 211, 196, 226 },
                    new byte[] { 120, 108, 132 }
                )
            },
            {
                bva.epy.aWL(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWl(),
                    new byte[] { 64, 129, 137 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 172, 218, 224 },
                    new byte[] { 104, 132, 135 }
                )
            },
            {
                bva.epy.aWM(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWm(),
                    new byte[] { 180, 72, 54 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 242, 190, 176 },
                    new byte[] { 146, 110, 98 }
                )
            },
            {
                bva.epy.aWN(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWn(),
                    new byte[] { 81, 129, 97 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 184, 218, 196 },
                    new byte[] { 111, 132, 120 }
                )
            },
            {
                bva.epy.aWO(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWo(),
                    new byte[] { 145, 87, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 235, 180, 219 },
                    new byte[] { 144, 114, 134 }
                )
            },
            {
                bva.epy.aWP(),
                new ColorPreset(
                    bva.epy.asv(),
                    bva.epy.aWp(),
                    new byte[] { 108, 116, 130 },
                    new byte[] { 255, 255, 255 },
                    new byte[] { 204, 210, 223 },
                    new byte[] { 126, 130, 137 }
                )
            },
            {
                bva.epy.Bv(),
                new ColorPreset(
                    bva.epy.Bv(), bva.epy.aWQ(),
                    new byte[] { 149, 98, 98 }, new byte[] { 255, 255, 255 }, new byte[] { 215, 196, 196 }, new byte[] { 140, 134, 134 }
                )
            },
        };

        /// <summary>
        /// Holds the same bva.epy values, in the same order, as the aOE group of
        /// DefaultCategoryAssignments, but as a separate list, so an edit to one does not carry
        /// over to the other. List.Contains on it compares ordinally and with case, unlike the
        /// case-insensitive CategoryIds lookup. Every value here has an entry in CategoryIds.
        /// </summary>
        public static readonly List<string> LinesOnlyCategories = new List<string>
        {
             bva.epy.aWq(), bva.epy.aWR(), bva.epy.aWr(), bva.epy.aWS(), bva.epy.aWs(),
            bva.epy.aWT(), bva.epy.aWt(), bva.epy.aWU(), bva.epy.aWu(), bva.epy.aWV(), bva.epy.aWv(),
            bva.epy.aWW(), bva.epy.aWw(), bva.epy.aWX(), bva.epy.aWx(), bva.epy.aWY(), bva.epy.aWy(), bva.epy.arN(),
            bva.epy.aWZ(), bva.epy.aWz(),
            bva.epy.awA(), bva.epy.awa(), bva.epy.awB(),
             bva.epy.awb(), bva.epy.awC(), bva.epy.awc(),
             bva.epy.awD(), bva.epy.awd(),
            bva.epy.awE(), bva.epy.awe(),
            bva.epy.awF(), bva.epy.awf(),
             bva.epy.awG(), bva.epy.awg(),
            bva.epy.awH(), bva.epy.awh(),
             bva.epy.awI(), bva.epy.awi(),
             bva.epy.awJ(), bva.epy.awj(),
        };

        /// <summary>
        /// Holds every category of the aqY, aqL, aqh and aqr default groups plus aPS and aPP from
        /// the aRF group, in a different order. The other three aRF categories, aPx, aPY and aPu,
        /// are not here; all three are in WhiteSurfaceCategories. Every value in this list has an
        /// entry in CategoryIds.
        /// </summary>
        public static readonly List<string> LinesAndSurfacesCategories = new List<string>
         {
             bva.epy.jo(), bva.epy.aPP(), bva.epy.aPn(), bva.epy.aPO(), bva.epy.aPy(), bva.epy.aPZ(),
            bva.epy.awK(), bva.epy.aPr(), bva.epy.aPW(), bva.epy.aPX(), bva.epy.jt(), bva.epy.Bb(), bva.epy.aPv(),
            bva.epy.aPo(), bva.epy.jr(), bva.epy.jV(), bva.epy.aPw(), bva.epy.aPN(), bva.epy.aPT(),
            bva.epy.js(), bva.epy.jq(),
            bva.epy.aPs(), bva.epy.aPq(), bva.epy.aPS(),
            bva.epy.awk(), bva.epy.@do(),
            bva.epy.jp(), bva.epy.aPt(),
            bva.epy.aPV(), bva.epy.aPU(),
            bva.epy.awL(), bva.epy.awl(),
             bva.epy.aPp(),
            bva.epy.aPR(), bva.epy.aPm(),
        };

        /// <summary>
        /// These four values are the first four categories of the aRF default group. aPS is also in
        /// LinesAndSurfacesCategories; the other three are in neither of the two lists above.
        /// </summary>
        public static readonly List<string> WhiteSurfaceCategories = new List<string>
        {
            // These specific categories get their surfaces forced to pure white
            bva.epy.aPx(), bva.epy.aPS(), bva.epy.aPY(), bva.epy.aPu(),
        };

        /// <summary>
        /// The OrdinalIgnoreCase comparer makes lookups ignore case, and it also makes two keys
        /// that differ only in case throw while the class initializes. Every value in the four
        /// category lists and in InteriorObjectsFilterCategories has an entry here; aPQ and awm
        /// have entries without appearing in any of those lists. Casting a number to the enum
        /// produces that value whether or not BuiltInCategory defines a member for it, so a
        /// mistyped number is not caught here.
        /// </summary>
        public static readonly Dictionary<string, BuiltInCategory> CategoryIds = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
        {
            { bva.epy.aWq(), (BuiltInCategory)(-2008013L) },
            { bva.epy.aWR(), (BuiltInCategory)(-2008126L) },
            { bva.epy.aWr(), (BuiltInCategory)(-2008130L) },
            { bva.epy.jo(), (BuiltInCategory)(-2001000L) },
            { bva.epy.aPP(), (BuiltInCategory)(-2000038L) },
            { bva.epy.aPn(), (BuiltInCategory)(-2000100L) },
            { bva.epy.aWS(), (BuiltInCategory)(-2008081L) },
            { bva.epy.aWs(), (BuiltInCategory)(-2008128L) },
            { bva.epy.aWT(), (BuiltInCategory)(-2008132L) },
             { bva.epy.aPO(), (BuiltInCategory)(-2000170L) },
            { bva.epy.aPy(), (BuiltInCategory)(-2000090L) },
            { bva.epy.aPZ(), (BuiltInCategory)(-2000171L) },
             { bva.epy.aWt(), (BuiltInCategory)(-2008083L) },
             { bva.epy.awK(), (BuiltInCategory)(-2002000L) },
             { bva.epy.aPr(), (BuiltInCategory)(-2000023L) },
            { bva.epy.aWU(), (BuiltInCategory)(-2008016L) },
            { bva.epy.aWu(), (BuiltInCategory)(-2008010L) },
            { bva.epy.aWV(), (BuiltInCategory)(-2008123L) },
            { bva.epy.aWv(), (BuiltInCategory)(-2008124L) },
            { bva.epy.aWW(), (BuiltInCategory)(-2008160L) },
            { bva.epy.aWw(), (BuiltInCategory)(-2008000L) },
             { bva.epy.aPW(), (BuiltInCategory)(-2001040L) },
             { bva.epy.aPX(), (BuiltInCategory)(-2001060L) },
             { bva.epy.jt(), (BuiltInCategory)(-2001370L) },
             { bva.epy.aWX(), (BuiltInCategory)(-2008085L) },
            { bva.epy.aWx(), (BuiltInCategory)(-2008020L) },
             { bva.epy.aWY(), (BuiltInCategory)(-2008050L) },
             { bva.epy.aPx(), (BuiltInCategory)(-2000032L) },
             { bva.epy.Bb(), (BuiltInCategory)(-2000080L) },
             { bva.epy.aPv(), (BuiltInCategory)(-2001100L) },
             { bva.epy.aPo(), (BuiltInCategory)(-2000151L) },
             { bva.epy.aWy(), (BuiltInCategory)(-2008087L) },
            { bva.epy.jr(), (BuiltInCategory)(-2001120L) },
            { bva.epy.arN(), (BuiltInCategory)(-2000051L) },
            { bva.epy.aWZ(), (BuiltInCategory)(-2008212L) },
             { bva.epy.aWz(), (BuiltInCategory)(-2008193L) },
             { bva.epy.awA(), (BuiltInCategory)(-2008203L) },
             { bva.epy.awa(), (BuiltInCategory)(-2008208L) },
             { bva.epy.jV(), (BuiltInCategory)(-2003400L) },
             { bva.epy.aPw(), (BuiltInCategory)(-2001140L) },
             { bva.epy.awB(), (BuiltInCategory)(-2008077L) },
             { bva.epy.aPN(), (BuiltInCategory)(-2001180L) },
             { bva.epy.aPT(), (BuiltInCategory)(-2000269L) },
             { bva.epy.awb(), (BuiltInCategory)(-2008055L) },
             { bva.epy.awC(), (BuiltInCategory)(-2008049L) },
             { bva.epy.awc(), (BuiltInCategory)(-2008122L) },
            { bva.epy.awD(), (BuiltInCategory)(-2008161L) },
            { bva.epy.awd(), (BuiltInCategory)(-2008044L) },
            { bva.epy.awM(), (BuiltInCategory)(-2008043L) },
            { bva.epy.js(), (BuiltInCategory)(-2001360L) },
             { bva.epy.jq(), (BuiltInCategory)(-2001160L) },
             { bva.epy.awE(), (BuiltInCategory)(-2000126L) },
             { bva.epy.aPs(), (BuiltInCategory)(-2000180L) },
             { bva.epy.aPq(), (BuiltInCategory)(-2001220L) },
             { bva.epy.aPS(), (BuiltInCategory)(-2000035L) },
             { bva.epy.awe(), (BuiltInCategory)(-2008079L) },
             { bva.epy.awk(), (BuiltInCategory)(-2000996L) },
             { bva.epy.@do(), (BuiltInCategory)(-2001260L) },
             { bva.epy.jp(), (BuiltInCategory)(-2001350L) },
             { bva.epy.awF(), (BuiltInCategory)(-2008099L) },
             { bva.epy.aPY(), (BuiltInCategory)(-2000120L) },
             { bva.epy.awf(), (BuiltInCategory)(-2009003L) },
             { bva.epy.awG(), (BuiltInCategory)(-2001327L) },
             { bva.epy.aPt(), (BuiltInCategory)(-2001330L) },
             { bva.epy.aPV(), (BuiltInCategory)(-2009030L) },
             { bva.epy.awg(), (BuiltInCategory)(-2009017L) },
             { bva.epy.awH(), (BuiltInCategory)(-2009016L) },
             { bva.epy.aPu(), (BuiltInCategory)(-2001300L) },
             { bva.epy.aPU(), (BuiltInCategory)(-2001320L) },
             { bva.epy.awh(), (BuiltInCategory)(-2009009L) },
             { bva.epy.awL(), (BuiltInCategory)(-2009000L) },
             { bva.epy.awl(), (BuiltInCategory)(-2009060L) },
             { bva.epy.awI(), (BuiltInCategory)(-2001354L) },
             { bva.epy.awi(), (BuiltInCategory)(-2001336L) },
             { bva.epy.awJ(), (BuiltInCategory)(-2008075L) },
             { bva.epy.aPp(), (BuiltInCategory)(-2001340L) },
            { bva.epy.aPQ(), (BuiltInCategory)(-2001079L) },
            { bva.epy.awm(), (BuiltInCategory)(-2000150L) },
            { bva.epy.aPR(), (BuiltInCategory)(-2000011L) },
             { bva.epy.aPm(), (BuiltInCategory)(-2000014L) },
             { bva.epy.awj(), (BuiltInCategory)(-2008039L) },
        };

        /// <summary>
        /// Its 13 values each have an entry in CategoryIds. awM appears here but in no other list
        /// and in no default group, so EncodedCategories does not contain it, and an assignment map
        /// that uses it encodes it as a custom entry.
        /// </summary>
        public static readonly List<string> InteriorObjectsFilterCategories = new List<string>
        {
            bva.epy.aWy(),
            bva.epy.aWt(),
            bva.epy.awB(),
            bva.epy.awd(),
            bva.epy.awM(),
            bva.epy.jp(),
            bva.epy.jq(),
            bva.epy.aPw(),
            bva.epy.jr(),
            bva.epy.aPv(),
            bva.epy.jo(),
            bva.epy.aPo(),
 bva.epy.Bb()
        };

        /// <summary>
        /// Categories assigned by default under each rule group.
        /// </summary>
        public static readonly Dictionary<string, List<string>> DefaultCategoryAssignments = new Dictionary<string, List<string>>
        {
            {
                bva.epy.aOE(), new List<string> {
                    bva.epy.aWq(), bva.epy.aWR(), bva.epy.aWr(), bva.epy.aWS(), bva.epy.aWs(),
                    bva.epy.aWT(), bva.epy.aWt(), bva.epy.aWU(), bva.epy.aWu(), bva.epy.aWV(), bva.epy.aWv(),
                    bva.epy.aWW(), bva.epy.aWw(), bva.epy.aWX(), bva.epy.aWx(), bva.epy.aWY(), bva.epy.aWy(), bva.epy.arN(),
                    bva.epy.aWZ(), bva.epy.aWz(),
                    bva.epy.awA(), bva.epy.awa(), bva.epy.awB(),
                    bva.epy.awb(), bva.epy.awC(), bva.epy.awc(),
                    bva.epy.awD(), bva.epy.awd(),
                    bva.epy.awE(), bva.epy.awe(),
                    bva.epy.awF(), bva.epy.awf(),
                    bva.epy.awG(), bva.epy.awg(),
                    bva.epy.awH(), bva.epy.awh(),
                    bva.epy.awI(), bva.epy.awi(),
                    bva.epy.awJ(), bva.epy.awj()
                }
            },
            {
                bva.epy.aqY(), new List<string> {
                    bva.epy.aPR(), bva.epy.aPr(), bva.epy.aPm(),
                    bva.epy.aPO(), bva.epy.aPy(), bva.epy.aPZ()
                }
            },
            {
                bva.epy.aRF(), new List<string> {
                    bva.epy.aPx(), bva.epy.aPS(), bva.epy.aPY(), bva.epy.aPu(), bva.epy.aPP()
                }
            },
            {
                bva.epy.aqL(), new List<string> {
                    bva.epy.aPn(), bva.epy.aPt(), bva.epy.aPU(), bva.epy.aPV()
                }
            },
            {
                bva.epy.aqh(), new List<string> {
                    bva.epy.js(), bva.epy.@do(), bva.epy.aPp()
                }
            },
            {
                bva.epy.aqr(), new List<string> {
                    bva.epy.jo(), bva.epy.awK(), bva.epy.aPW(), bva.epy.aPX(), bva.epy.jt(), bva.epy.Bb(),
                    bva.epy.aPv(), bva.epy.aPo(), bva.epy.jr(), bva.epy.jV(), bva.epy.aPw(), bva.epy.aPN(),
                    bva.epy.aPT(), bva.epy.jq(), bva.epy.aPs(), bva.epy.aPq(),
                    bva.epy.awk(), bva.epy.jp(), bva.epy.awL(), bva.epy.awl()
                }
            },
        };

        /// <summary>
        /// Rule groups a category can be assigned to, with their display names and rule keywords.
        /// </summary>
        public static readonly (string Key, string Name, string RuleKeyword)[] CategoryRuleOptions = new[]
        {
            (bva.epy.aOE(), bva.epy.aOe(), bva.epy.awN()),
            (bva.epy.aqY(), bva.epy.awn(), bva.epy.awO()),
            (bva.epy.aRF(), bva.epy.awo(), bva.epy.awP()),
            (bva.epy.aqr(), bva.epy.awp(), bva.epy.awQ()),
            (bva.epy.aqL(), bva.epy.awq(), bva.epy.awR()),
            (bva.epy.aqh(), bva.epy.awr(), bva.epy.awS()),
            (bva.epy.aqH(), bva.epy.aws(), bva.epy.awT()),
            (bva.epy.aRf(), bva.epy.aRf(), bva.epy.awt()),
            (bva.epy.dQ(), bva.epy.awU(), bva.epy.awu()),
            (bva.epy.aRg(), bva.epy.awV(), bva.epy.awv()),
            (bva.epy.js(), bva.epy.awW(), bva.epy.aww()),
            (bva.epy.aOT(), bva.epy.awX(), bva.epy.awx()),
            (bva.epy.aRG(), bva.epy.awY(), bva.epy.awy()),
            (bva.epy.aoZ(), bva.epy.awZ(), bva.epy.awz()),
            (bva.epy.aOr(), bva.epy.aXA(), bva.epy.aXa()),
            (bva.epy.aOS(), bva.epy.aXB(), bva.epy.aXb()),
            (bva.epy.aOs(), bva.epy.aXC(), bva.epy.aXc()),
        };

        /// <summary>
        /// C# runs every static field initializer above, in textual order, before this body, so
        /// Presets and all the tables are complete when Register receives them. The body runs once,
        /// when the class is first used. s_encodedCategories and _userPresetsPath have no
        /// initializers and stay null until their getters run. If Register throws, the type stays
        /// uninitialized and each later access throws TypeInitializationException.
        /// </summary>
        static ThemePresets()
        {
            PresentationStyles.Register(Presets);
        }

        /// <summary>
        /// Rule key matching a rule key or its display name, or null when none matches.
        /// </summary>
        public static string RuleKeyOf(string nameOrKey)
        {
            // A null argument is replaced by bva.epy.cD() and the result is trimmed, so
            // surrounding spaces never stop a match. An input that trims to nothing returns null
            // before any option is compared.
            string value = (nameOrKey ?? bva.epy.cD()).Trim();
            if (value.Length == 0) return null;
            // Options are tried in array order, and for each option the Name is tested before the
            // Key, both ignoring case, so the first option whose Name or Key matches wins. The
            // value returned is the Key as stored: a key typed in other casing comes back in its
            // stored form, ready for the case-sensitive comparisons in RuleNameOf and
            // ValidateAssignments. For the option whose Key and Name are both aRf, either test
            // finds it.
            foreach (var rule in CategoryRuleOptions)
            {
                if (string.Equals(rule.Name, value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rule.Key, value, StringComparison.OrdinalIgnoreCase))
                    return rule.Key;
            }
            return null;
        }

        /// <summary>Display name for a rule keyword, or null when the keyword is unknown.</summary>
        public static string RuleNameOf(string ruleKey)
        {
            // Compares with ==, an ordinal case-sensitive match against each option's Key element,
            // not its RuleKeyword. A key in other casing, or with padding, therefore returns null.
            // Passing the output of RuleKeyOf first turns a display name or a loosely typed key
            // into a value this lookup accepts.
            foreach (var rule in CategoryRuleOptions)
                if (rule.Key == ruleKey) return rule.Name;
            return null;
        }
        /// <summary>
        /// Every code starts with this prefix. TryDecodeAssignments compares it ignoring case, so
        /// 'V1:' is accepted as well. The ':' in the prefix is never treated as data, because
        /// decoding strips the prefix before it splits on ';'.
        /// </summary>
        private const string AssignmentCodePrefix = "v1:";
        /// <summary>
        /// Cache behind EncodedCategories. It stays null until the first read and then holds the
        /// sorted list for the rest of the process.
        /// </summary>
        private static List<string> s_encodedCategories;
        /// <summary>
        /// Cache behind UserPresetsPath. It stays null until the first read, which also creates the
        /// folder.
        /// </summary>
        private static string _userPresetsPath;

        /// <summary>
        /// Character i of a code's first segment belongs to element i of this list, so its order
        /// and length are part of the code format. Adding, removing or renaming a category in
        /// DefaultCategoryAssignments shifts positions and changes the count, and
        /// TryDecodeAssignments then rejects every code made earlier through its length check. Only
        /// DefaultCategoryAssignments feeds this list; CategoryIds and the category lists play no
        /// part in it.
        /// </summary>
        private static List<string> EncodedCategories
        {
            get
            {
                if (s_encodedCategories == null)
                {
                    var list = new List<string>();
                    // Builds the union of all default groups and drops repeats. List.Contains
                    // compares ordinally with case, so two spellings differing only in case would
                    // both be kept. EncodeAssignments and TryDecodeAssignments, in contrast, match
                    // categories ignoring case.
                    foreach (var group in DefaultCategoryAssignments.Values)
                    {
                        foreach (string category in group)
                            if (!list.Contains(category)) list.Add(category);
                    }
                    // Sorting with the ordinal comparer makes the order independent of dictionary
                    // enumeration and of the current culture, so the same tables always give the
                    // same positions. For example, the values 'b', 'B' and 'a' sort to 'B', 'a',
                    // 'b', because uppercase letters come before lowercase in ordinal order.
                    list.Sort(StringComparer.Ordinal);
                    s_encodedCategories = list;
                }
                return s_encodedCategories;
            }
        }

        /// <summary>
        /// Reports problems by throwing ArgumentException rather than by returning a result. The
        /// message is a bva.epy value followed by the offending group key or category. It checks
        /// shape and uniqueness only: a category need not be in EncodedCategories or CategoryIds,
        /// and an empty group list is accepted.
        /// </summary>
        internal static void ValidateAssignments(Dictionary<string, List<string>> assignments)
        {
            // A null map is rejected here, although EncodeAssignments skips this call when its
            // argument is null and encodes that case as having no assignments.
            if (assignments == null) throw new ArgumentException(bva.epy.aXD());
            // One set covers the whole map and ignores case, so uniqueness holds across groups,
            // not just within a single group.
            var usedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in assignments)
            {
                // A group needs a non-null list and a key equal to one of the CategoryRuleOptions
                // keys under ordinal, case-sensitive comparison. A display name, or a key in other
                // casing, throws here; RuleKeyOf turns either into the stored key.
                if (group.Value == null
                    || !CategoryRuleOptions.Any(rule => rule.Key == group.Key))
                    throw new ArgumentException(bva.epy.aXd() + group.Key);
                foreach (string category in group.Value)
                {
                    // A category must be non-blank, have no leading or trailing whitespace, and
                    // contain neither ';' nor '='. EncodeAssignments writes unknown categories as
                    // ';name=index', and TryDecodeAssignments rejects untrimmed names, so without
                    // these checks a map could encode to a code that does not decode, or decodes
                    // to a different map. The same category in two groups fails too, ignoring
                    // case: 'Walls' in one group and 'walls' in another throws.
                    if (string.IsNullOrWhiteSpace(category)
                        || category != category.Trim()
                        || category.Contains(';')
                        || category.Contains('=')
                        || !usedCategories.Add(category))
                        throw new ArgumentException(bva.epy.aXE() + category);
                }
            }
        }

        /// <summary>
        /// Encodes a category-to-rule mapping as text. The first segment holds one rule character per
        /// known category ('-' when unassigned); categories outside the known list follow as
        /// ";name=ruleIndex" entries.
        /// </summary>
        public static string EncodeAssignments(Dictionary<string, List<string>> assignments)
        {
            // A null map is allowed and encodes as the prefix followed by one '-' per known
            // category, with no custom part. Any other map is validated first, so invalid input
            // throws rather than producing a code that later fails to decode.
            if (assignments != null) ValidateAssignments(assignments);
            // Maps each category to the position of its group in CategoryRuleOptions. The
            // case-insensitive comparer lets the known-list lookup below ignore case, so a
            // category spelled 'WALLS' in the map fills the slot of a known 'Walls'.
            var assigned = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (assignments != null)
                foreach (var kvp in assignments)
                {
                    // The code stores the option's index, not its key, so reordering or inserting
                    // entries in CategoryRuleOptions changes what every existing code means. The
                    // skip for an unknown key or a null list does not fire for validated input,
                    // since ValidateAssignments already throws on both.
                    int index = Array.FindIndex(CategoryRuleOptions, o => o.Key == kvp.Key);
                    if (index < 0 || kvp.Value == null) continue;
                    foreach (string category in kvp.Value)
                        if (!string.IsNullOrWhiteSpace(category)) assigned[category] = index;
                }
            // The prefix is written first so that a decoder can turn away text in any other format
            // before it reads positions.
            var builder = new System.Text.StringBuilder(AssignmentCodePrefix);
            var known = EncodedCategories;
            // Writes one character per known category, in EncodedCategories order, using RuleCode
            // for assigned categories and '-' for the rest. Example: with known categories X, Y,
            // Z, X under the option at index 0 and Z under index 12, the segment is '0-B', since
            // RuleCode(12) is 'A' + 1.
            foreach (string category in known)
                builder.Append(assigned.TryGetValue(category, out int index) ? RuleCode(index) : '-');

            var custom = new List<string>();
            // Uses the same case-insensitive match as the lookup above, so each assigned category
            // is written in exactly one place, either its known slot or a custom entry, never
            // both.
            foreach (var kvp in assigned)
                if (!known.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase)) custom.Add(kvp.Key);
            // Custom entries are sorted ordinally, so the code depends only on the map's contents
            // and not on the order in which groups or categories were added. Each entry is written
            // as ';name=index' with the index in decimal rather than as a RuleCode character.
            // Continuing the example, a custom category Q under index 3 gives 'v1:0-B;Q=3'.
            custom.Sort(StringComparer.Ordinal);
            foreach (string category in custom)
                builder.Append(';').Append(category).Append('=').Append(assigned[category]);
            return builder.ToString();
        }

        /// <summary>
        /// Maps an option index to one character. Indices 0 to 10 count up from '0', which puts
        /// index 10 at ':', the character after '9'. Indices 11 and above count up from 'A', so 11
        /// is 'A' and 16, the last of the 17 CategoryRuleOptions entries, is 'F'. There is no
        /// bounds check: encoding passes only indices found by FindIndex, and decoding uses this
        /// function to confirm that a character is the exact one its index produces.
        /// </summary>
        private static char RuleCode(int index) => index < 11 ? (char)('0' + index) : (char)('A' + index - 11);

        /// <summary>
        /// Reconstructs the category-to-rule mapping encoded by EncodeAssignments. Returns false for unknown
        /// prefixes, unsupported rule characters or a category that appears more than once.
        /// </summary>
        public static bool TryDecodeAssignments(string code, out Dictionary<string, List<string>> assignments)
        {
            // Set to null first, so every false return leaves the caller with null. The real map
            // is assigned only after every section has parsed.
            assignments = null;
            // A null code is replaced by bva.epy.cD(), and surrounding whitespace is trimmed
            // before the prefix test. Text without the prefix, compared ignoring case, returns
            // false.
            string value = (code ?? bva.epy.cD()).Trim();
            if (!value.StartsWith(AssignmentCodePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Split always yields at least one element, so sections[0] exists even when nothing
            // follows the prefix. Later sections are the custom entries. A trailing ';' leaves an
            // empty final section, which the '=' check below rejects.
            string[] sections = value.Substring(AssignmentCodePrefix.Length).Split(';');
            var known = EncodedCategories;
            // The first segment needs exactly one character per known category. A code built from
            // a different set of default categories fails here even when every character in it is
            // valid.
            if (sections[0].Length != known.Count) return false;

            // The rule-key dictionary uses the default case-sensitive comparer, matching the
            // ordinal key comparisons in ValidateAssignments and RuleNameOf.
            var result = new Dictionary<string, List<string>>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every option key gets a list up front, and some may stay empty. The decoded map
            // therefore always has all 17 keys, so encoding a map with only some groups and then
            // decoding it gives back the same assignments plus empty lists for the other groups.
            foreach (var rule in CategoryRuleOptions) result[rule.Key] = new List<string>();

            for (int i = 0; i < known.Count; i++)
            {
                char code2 = sections[0][i];
                // '-' marks an unassigned known category. It adds nothing to result or to used, so
                // a custom section may still name that category later.
                if (code2 == '-') continue;
                // Characters at or above 'A' count from 11, and all others count from '0'. For
                // example, 'B' gives 12 and ':' gives 10.
                int index = code2 >= 'A' ? 11 + code2 - 'A' : code2 - '0';
                // The RuleCode comparison rejects any character that encoding would not write.
                // Lowercase 'a' gives 11 + 32 = 43, beyond the 17 options, and '/' gives -1, so
                // both return false.
                if (index < 0 || index >= CategoryRuleOptions.Length || RuleCode(index) != code2) return false;
                // Known categories are stored in their EncodedCategories spelling and recorded in
                // used, so a custom section cannot give them a second rule.
                result[CategoryRuleOptions[index].Key].Add(known[i]);
                used.Add(known[i]);
            }

            // Custom sections are read in the order they appear. Encoding writes them sorted, but
            // decoding accepts any order.
            for (int i = 1; i < sections.Length; i++)
            {
                int equals = sections[i].LastIndexOf('=');
                // The last '=' separates the name from the index. equals <= 0 rejects a section
                // with no '=' (-1) or with nothing before it (0), which includes the empty section
                // a trailing ';' leaves.
                if (equals <= 0) return false;
                string name = sections[i].Substring(0, equals);
                // Because the split is at the last '=', a section like 'a=b=3' has the name 'a=b',
                // which the Contains('=') test rejects. used.Add fails for a name that repeats an
                // earlier custom entry, or a known category already given a rule in the first
                // segment, both compared ignoring case.
                if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Contains('=') || !used.Add(name))
                    return false;
                // The index must parse as an int within CategoryRuleOptions. Unlike the first
                // segment it is decimal here, so '12' is one valid index in a custom section,
                // while in the first segment it would be two separate characters.
                if (!int.TryParse(sections[i].Substring(equals + 1), out int index) || index < 0 || index >= CategoryRuleOptions.Length)
                    return false;
                // A custom name that equals a known category ignoring case, but whose
                // first-segment slot was '-', is accepted and stored in the known spelling; any
                // other name is kept exactly as written. Example: with 'Walls' known and marked
                // '-', ';walls=2' adds 'Walls' to the option at index 2.
                result[CategoryRuleOptions[index].Key].Add(known.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) ?? name);
            }
            assignments = result;
            return true;
        }

        public static string LastError { get; private set; }
        /// <summary>
        /// Computed on first read and then cached: the per-user application-data folder from
        /// Environment.GetFolderPath, a subfolder named by bva.epy.arg(), and the file name
        /// bva.epy.arH(). Reading the property creates the subfolder if it is missing, so it can
        /// throw an IO or permission exception. LoadUserPresets and SaveUserPresets both read it
        /// inside their try blocks.
        /// </summary>
        public static string UserPresetsPath
        {
            get
            {
                if (_userPresetsPath == null)
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string pixyFolder = Path.Combine(appData, bva.epy.arg());
                    if (!Directory.Exists(pixyFolder)) Directory.CreateDirectory(pixyFolder);
                    _userPresetsPath = Path.Combine(pixyFolder, bva.epy.arH());
                }
                return _userPresetsPath;
            }
        }

        /// <summary>
        /// Returns a new dictionary and catches exceptions at two levels. A missing file gives an
        /// empty result with no warning. A file that cannot be read or parsed as a JSON object is
        /// logged through Trace.TraceWarning and also gives an empty result. A broken entry is
        /// logged and skipped while the other entries still load. Preset names are compared with
        /// the default case-sensitive comparer.
        /// </summary>
        public static Dictionary<string, ColorPreset> LoadUserPresets()
        {
            var userPresets = new Dictionary<string, ColorPreset>();
            try
            {
                // File.Exists returns false instead of throwing when the file is absent, so a
                // first run with no saved presets skips straight to returning the empty
                // dictionary.
                if (File.Exists(UserPresetsPath))
                {
                    var json = File.ReadAllText(UserPresetsPath);
                    // Each top-level JSON property becomes one preset, and the property name
                    // becomes its key. A file holding only the literal JSON null deserializes to a
                    // null dictionary, so the loop below throws into the outer catch and the
                    // result stays empty.
                    var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                    foreach (var kvp in data)
                    {
                        // The inner try limits a bad entry to itself. Its exception is logged with
                        // the entry's key through the bva.epy format string, and the loop moves on
                        // to the next entry.
                        try
                        {
                            // GetProperty throws KeyNotFoundException when a required property is
                            // absent, and GetString throws for a value that is neither a string
                            // nor null. So an entry missing the category, the description or any
                            // of the four colors is dropped by the inner catch. Colors go through
                            // JsonElementToBytes, which accepts a three-number array or a base64
                            // string.
                            var preset = new ColorPreset
                            {
                                Category = kvp.Value.GetProperty(bva.epy.HP()).GetString(),
                                Description = kvp.Value.GetProperty(bva.epy.aXF()).GetString(),
                                Walls = JsonElementToBytes(kvp.Value.GetProperty(bva.epy.aXf())),
                                Roofs = JsonElementToBytes(kvp.Value.GetProperty(bva.epy.aXG())),
                                Floors = JsonElementToBytes(kvp.Value.GetProperty(bva.epy.aXg())),
                                Accent = JsonElementToBytes(kvp.Value.GetProperty(bva.epy.aXH())),
                            };
                            if (preset.Walls == null || preset.Roofs == null || preset.Floors == null || preset.Accent == null) continue;
                            // The category-to-rule mapping is stored with the preset.
                            if (kvp.Value.TryGetProperty(bva.epy.aXh(), out var assignmentsElement)
                                && assignmentsElement.ValueKind != JsonValueKind.Null)
                            {
                                // The assignment map is optional. When its property is absent or
                                // JSON null, CategoryAssignments keeps whatever the ColorPreset
                                // initializer leaves there. When present, each object property
                                // becomes a group whose array holds the categories; a value that
                                // is not an object, or a group that is not an array, throws and
                                // drops the entry.
                                preset.CategoryAssignments = new Dictionary<string, List<string>>();
                                foreach (var group in assignmentsElement.EnumerateObject())
                                {
                                    var values = new List<string>();
                                    // A JSON null inside a group's array is added as a null
                                    // string. ValidateAssignments rejects it, which drops the
                                    // whole preset rather than just that category.
                                    foreach (var value in group.Value.EnumerateArray()) values.Add(value.GetString());
                                    // If the JSON object repeats a group name, the indexer keeps
                                    // the later array.
                                    preset.CategoryAssignments[group.Name] = values;
                                }
                            }
                            // Validation runs before the preset is stored. A user preset whose map
                            // has an unknown rule key, or a blank, padded, duplicated or
                            // separator-containing category, is logged and left out, so every map
                            // that loads can be encoded by EncodeAssignments.
                            if (preset.CategoryAssignments != null) ValidateAssignments(preset.CategoryAssignments);
                            userPresets[kvp.Key] = preset;
                        }
                        catch (Exception entryEx) { System.Diagnostics.Trace.TraceWarning(bva.epy.aXI(), kvp.Key, entryEx.Message); }
                    }
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning(bva.epy.aXi() + ex.Message); }
            return userPresets;
        }

        /// <summary>
        /// Writes the whole dictionary as indented JSON, replacing the file, and reports success as
        /// a bool. Any exception makes it return false: a null presets argument, a preset whose
        /// color array is null or shorter than three, or a failure creating the folder or writing
        /// the file.
        /// </summary>
        public static bool SaveUserPresets(Dictionary<string, ColorPreset> presets)
        {
            try
            {
                string dir = Path.GetDirectoryName(UserPresetsPath);
                // UserPresetsPath creates the folder only on its first read. This check recreates
                // the folder if it was removed after that read.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                // Values are typed as object, and System.Text.Json serializes object-typed values
                // by their runtime type, so each entry comes out as a nested JSON object and each
                // color as an array of numbers.
                var data = new Dictionary<string, object>();
                foreach (var kvp in presets)
                {
                    // A preset's category-to-rule mapping is saved as part of its definition.
                    var assignments = kvp.Value.CategoryAssignments ?? new Dictionary<string, List<string>>();
                    // A null Category is written as bva.epy.arT() and a null Description as
                    // bva.epy.aXJ(). A null CategoryAssignments is written as an empty object, so
                    // after a save and load the preset comes back with an empty map rather than
                    // null. Colors are copied into int arrays because System.Text.Json writes a
                    // byte[] as a base64 string. Only channels 0 to 2 are read, and a shorter
                    // array throws IndexOutOfRangeException, which makes the method return false.
                    var entry = new Dictionary<string, object>
                    {
                        { bva.epy.HP(), kvp.Value.Category ?? bva.epy.arT() },
                        { bva.epy.aXF(), kvp.Value.Description ?? bva.epy.aXJ() },
                        { bva.epy.aXf(), new int[] { kvp.Value.Walls[0], kvp.Value.Walls[1], kvp.Value.Walls[2] } },
                        { bva.epy.aXG(), new int[] { kvp.Value.Roofs[0], kvp.Value.Roofs[1], kvp.Value.Roofs[2] } },
                        { bva.epy.aXg(), new int[] { kvp.Value.Floors[0], kvp.Value.Floors[1], kvp.Value.Floors[2] } },
                        { bva.epy.aXH(), new int[] { kvp.Value.Accent[0], kvp.Value.Accent[1], kvp.Value.Accent[2] } },
                        { bva.epy.aXh(), assignments }
                    };
                    data[kvp.Key] = entry;
                }

                // Building and serializing finish before WriteAllText runs, so a failure in those
                // steps leaves the existing file untouched. WriteAllText then replaces the file's
                // entire content.
                var json = JsonSerializer.Serialize(data, options);
                File.WriteAllText(UserPresetsPath, json);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Changes both arrays in place: the surface is lightened until its luminance reaches 168
        /// on the 0 to 255 scale, then the highlight is darkened until it falls clearly below the
        /// surface. Null arrays, or arrays shorter than three, leave both untouched. If the
        /// highlight is still within 10 of the surface after darkening, it is replaced by the
        /// surface scaled by 0.58. Example: surface 173,181,186 gives 100,104,107, luminance about
        /// 103.1.
        /// </summary>
        public static void NormalizeSurfaceLightAndHighlightDarker(byte[] surfaceRgb, byte[] highlightRgb)
        {
            if (surfaceRgb == null || highlightRgb == null || surfaceRgb.Length < 3 || highlightRgb.Length < 3) return;
            // The surface is lightened first because every highlight threshold below is measured
            // from its luminance after lightening. Example: 119,133,141, luminance about 129.7,
            // becomes 173,181,186, about 179.2, after three passes.
            LightenRgbUntilMinLuminance(surfaceRgb, 168f);
            // Read once and then held fixed while the highlight changes. Three bands follow. A
            // highlight more than 15 below the surface is left alone. One between 12 and 15 below
            // passes neither the loop test nor the fallback test, so it is also left alone.
            // Anything brighter is darkened.
            float surfaceLum = GetRgbLuminance(surfaceRgb);
            // Keep highlight from competing with surface by luminance
            if (GetRgbLuminance(highlightRgb) < surfaceLum - 15f) return;
            int passes = 0;
            // Each pass scales all three channels by 0.91 and truncates, until luminance drops
            // below surfaceLum - 12 or 45 passes have run. Example with surface luminance 179.2:
            // highlight 191,216,231, about 210.2, becomes 173,196,210, then 157,178,191, then
            // 142,161,173, about 156.7, which is below 167.2 and ends the loop. Since 0.91 to the
            // 45th power is about 0.014, the cap is enough to bring 255 down to single digits.
            while (passes < 45 && GetRgbLuminance(highlightRgb) >= surfaceLum - 12f)
            {
                passes++;
                for (int c = 0; c < 3; c++)
                    highlightRgb[c] = (byte)Math.Max(0, (int)(highlightRgb[c] * 0.91f));
            }
            // Last resort: derive highlight from a darkened surface
            if (GetRgbLuminance(highlightRgb) >= surfaceLum - 10f)
                for (int c = 0; c < 3; c++)
                    highlightRgb[c] = (byte)Math.Max(0, Math.Min(255, (int)(surfaceRgb[c] * 0.58f)));
        }

        /// <summary>
        /// Uses the ITU-R BT.601 luma weights 0.299, 0.587 and 0.114, which add up to 1, so the
        /// result stays within 0 to 255: white gives 255 and pure green 149.685. Only indices 0 to
        /// 2 are read, with no null or length check, so callers must pass at least three channels.
        /// </summary>
        private static float GetRgbLuminance(byte[] rgb) => 0.299f * rgb[0] + 0.587f * rgb[1] + 0.114f * rgb[2];

        /// <summary>Blend RGB toward white until luminance is at least minLum (0–255 scale).</summary>
        private static void LightenRgbUntilMinLuminance(byte[] rgb, float minLum)
        {
            int passes = 0;
            // Each pass moves every channel 16% of the remaining distance to 255, truncated to an
            // int, and the loop stops once luminance reaches minLum or after 55 passes. Because of
            // truncation, a channel at 249 or above no longer moves, since (255 - 249) * 0.16 =
            // 0.96 rounds down to 0. Example: 119,133,141 becomes 140,152,159, then 158,168,174,
            // then 173,181,186, whose luminance of about 179.2 ends the loop for minLum 168.
            while (passes < 55 && GetRgbLuminance(rgb) < minLum)
            {
                passes++;
                for (int c = 0; c < 3; c++)
                    rgb[c] = (byte)Math.Min(255, rgb[c] + (int)((255 - rgb[c]) * 0.16f));
            }
        }

        /// <summary>
        /// Reads the two forms a stored color can take. A JSON array of numbers is read with
        /// GetByte, which throws unless each number is an integer from 0 to 255. A base64 string is
        /// the form System.Text.Json uses for a byte[]. Any other kind yields null and then
        /// FormatException, as does a decoded length other than three, so a color such as [10,20]
        /// or [10,20,30,40] makes LoadUserPresets skip that preset.
        /// </summary>
        private static byte[] JsonElementToBytes(JsonElement element)
        {
            byte[] result = element.ValueKind switch
            {
                JsonValueKind.Array => element.EnumerateArray().Select(channel => channel.GetByte()).ToArray(),
                JsonValueKind.String => element.GetBytesFromBase64(),
                _ => null,
            };
            if (result == null || result.Length != 3) throw new FormatException(bva.epy.aXj());
            return result;
        }
    }
}
