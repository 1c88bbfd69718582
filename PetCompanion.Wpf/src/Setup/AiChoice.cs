using System;
using PetCompanion.Core.Ai;
namespace PetCompanion.Wpf.Setup;
/// <summary>Which of the three ways the pet can answer words it was not written for.</summary>
/// <remarks>
/// EN: The order is the order the dialog shows its three options in and the order a new
///     machine assumes: on this hardware before on the PC and the Cloud account.
///
/// DE: Die Reihenfolge ist die Reihenfolge, in der der Dialog seine drei Möglichkeiten zeigt,
///     und die Vorbelegung: Mac vor PC und Konto.
///
/// JA: 並びは対話が三つを示す順で、Mac を PC と Cloud より前に置く。
///
/// ZH: 顺序即界面呈现顺序与默认:本机在 PC 与账户之前。
/// </remarks>
public enum AiChoice
{
    /// <summary>EN: This Mac first, the PC or Cloud answering when it cannot.</summary>
    /// <remarks>DE: Mac zuerst, PC oder Cloud antworten, wenn er es nicht kann. JA: Mac を先に、できなければ PC か Cloud。 ZH: 先本机,不行时由 PC 或 Cloud 回答。</remarks>
    LocalAndCloud,
    /// <summary>EN: Everything answered on this machine. Nothing leaves it.</summary>
    /// <remarks>DE: Alles von diesem Rechner. Nichts verlässt ihn. JA: すべて Mac で答える。何も出ない。 ZH: 全部在本机回答。不外传。</remarks>
    LocalOnly,
    /// <summary>EN: The PC or the Cloud account answers. Usage draws down pixels.</summary>
    /// <remarks>DE: PC oder Konto in der Cloud antworten. Nutzung zieht Pixel ab. JA: PC か Cloud が答える。使用でピクセルを消費。 ZH: 由 PC 或账户回答。用量扣除像素。</remarks>
    CloudOnly,
}
/// <summary>The mapping between the dialog's choice and what the rest of the add-in stores.</summary>
/// <remarks>
/// Kept apart from the window so the decision to migrate an upgraded user through this dialog
/// exactly once can be tested without a Window, and so the window can never disagree with the
/// properties-window drawer about which two settings one choice means.
/// </remarks>
public static class AiChoiceModes
{
    /// <summary>
    /// What an upgraded user's own choice in the properties window is.
    ///
    /// EN: First run of this version asks instead of reading hardware, so the choice their
    ///     settings already describe is offered ready-chosen: they press keep and nothing in
    ///     their installation changes. A local LLM they switched off stays off.
    ///
    /// DE: Erster Start dieser Version fragt statt die Hardware zu lesen, also wird die ihren
    ///     Einstellungen entsprechende Wahl vorgeschlagen – sie drücken Beibehalten, nichts
    ///     ändert sich. Ein abgeschalteter lokaler Llm bleibt aus.
    ///
    /// JA: 初回起動はハードウェアを読まずに尋ねるので、その設定に合う選択を用意済みで出し、
    ///     残すだけで動作が変わらない。切っていたローカル LLM は切ったままになる。
    ///
    /// ZH: 首启先询问而不读硬件,把与设置相符的选项预先选好,按下保留即不改变任何行为;已经关掉的本机 LLM 保持关闭。
    /// </summary>
    public static AiChoice FromPreferences(PetBrainMode mode, bool localEnabled) => mode switch
    {
        PetBrainMode.LocalOnly => AiChoice.LocalOnly,
        PetBrainMode.CloudOnly => AiChoice.CloudOnly,
        _ => localEnabled ? AiChoice.LocalAndCloud : AiChoice.CloudOnly,
    };
    /// <summary>What this choice stores as the pet's answering mode.</summary>
    public static PetBrainMode BrainMode(AiChoice choice) => choice switch
    {
        AiChoice.LocalAndCloud => PetBrainMode.Auto,
        AiChoice.LocalOnly => PetBrainMode.LocalOnly,
        _ => PetBrainMode.CloudOnly,
    };
    /// <summary>
    /// LocalAndCloud counts as both, so each helper excludes only the one choice that leaves out
    /// its side.
    /// </summary>
    public static bool UsesLocal(AiChoice choice) => choice != AiChoice.CloudOnly;
    public static bool UsesCloud(AiChoice choice) => choice != AiChoice.LocalOnly;
}
