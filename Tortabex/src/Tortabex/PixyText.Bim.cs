using System.Globalization;

namespace Tortabex;

/// <summary>Keys of the BIM run report and element writer texts.</summary>
internal enum PixyTextKey
{
    Rbimbycategory,
    Rbimfromsource,
    Rbimkeptmodified,
    Rbimkeptpinned,
    Rbimkeptunverified,
    Rbimmissingelementafterwrite,
    Rbimpreviouskept,
    Rbimtypenamefailed,
    Rbimwritten,
    Rbimwrittenfailed,
    Rnewline,
}

/// <summary>The BIM metadata texts: the run report, the element writer and the run's messages.</summary>
internal static partial class PixyText
{
    public const string BIM_InvalidGenerationDocument = "The document is closed or no longer valid.";
    public const string BIM_NativeTransaction = "Pixy BIM metadata";
    public const string BIM_NativeTransactionFailed = "The BIM metadata could not be written in its own transaction.";
    public const string BIM_MetadataFailed = "Writing the BIM metadata failed: ";
    public const string BIM_Report_RemovePrevious = "removing the previous output";
    public const string BIM_Report_BindParameters = "binding the BIM parameters";
    public const string BIM_Report_Failed = "Failed while ";
    public const string BIM_Report_Separator = ": ";
    public const string BIM_RemovalExcludedReplacement = "Removing the previous output would also remove part of the new output.";
    public const string BIM_RemovalFailedReplacement = "The previous output could not be removed.";
    public const string BIM_BindFailed = "The BIM parameters could not be bound to the output's categories.";
    public const string BIM_SubTransactionNotCommitted = "Revit did not commit the step.";
    public const string BIM_ScheduleStudio_AppTitle = "Pixy BIM";

    public static string Get(PixyTextKey key) => key switch
    {
        PixyTextKey.Rbimbycategory => "By category ({0})",
        PixyTextKey.Rbimfromsource => " (from source)",
        PixyTextKey.Rbimkeptmodified => "{0} element(s) changed by hand were kept; run {1} again after checking them.",
        PixyTextKey.Rbimkeptpinned => "{0} pinned element(s) were kept.",
        PixyTextKey.Rbimkeptunverified => "{0} element(s) that could not be verified as Pixy output were kept.",
        PixyTextKey.Rbimmissingelementafterwrite => "The element is missing after it was written.",
        PixyTextKey.Rbimpreviouskept => "The previous output was kept.",
        PixyTextKey.Rbimtypenamefailed => "The type name {0} could not be set: {1}",
        PixyTextKey.Rbimwritten => "BIM metadata written for {0} element(s).",
        PixyTextKey.Rbimwrittenfailed => "BIM metadata failed for {0} of {1} element(s).",
        PixyTextKey.Rnewline => "\n",
        _ => key.ToString(),
    };

    /// <summary>A keyed text: the caller's English, through the current language pack.</summary>
    public static string Get(string key, string english) => PixyLocalizer.T(english);

    /// <summary>A keyed UI text: the caller's English, through the current language pack.</summary>
    public static string Text(string key, string english) => PixyLocalizer.T(english);

    /// <summary>A keyed hint line: the caller's English, through the current language pack.</summary>
    public static string Notice(string key, string english) => PixyLocalizer.T(english);

    public static string Format(PixyTextKey key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
