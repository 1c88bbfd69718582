// The licence window's hidden string table (Tortabex.Localization.Strings).
// Its text is not in the repo: nothing is decoded and no text stands in its place. Each member
// returns its own name as an opaque token; a format member returns its name joined with its
// arguments.
namespace Tortabex.Localization
{
    internal static class Strings
    {
        internal static string AccountLicenseTrialActiveFmt => nameof(AccountLicenseTrialActiveFmt);
        internal static string AccountLicenseTrialCheckingFmt => nameof(AccountLicenseTrialCheckingFmt);
        internal static string AccountLicenseTrialPrefix => nameof(AccountLicenseTrialPrefix);
        internal static string AccountLicensesLoading => nameof(AccountLicensesLoading);
        internal static string AccountLicensesUnavailable => nameof(AccountLicensesUnavailable);
        internal static string ActivationWarningSeparator => nameof(ActivationWarningSeparator);
        internal static string Add => nameof(Add);
        internal static string AnyPlugin => nameof(AnyPlugin);
        internal static string BuyLicense => nameof(BuyLicense);
        internal static string CheckingTortabex => nameof(CheckingTortabex);
        internal static string ChoosePlan => nameof(ChoosePlan);
        internal static string CouldNotOpenLink => nameof(CouldNotOpenLink);
        internal static string DeviceActivationsTitle => nameof(DeviceActivationsTitle);
        internal static string Error => nameof(Error);
        internal static string LicenseActivated => nameof(LicenseActivated);
        internal static string LicenseActivatedTitle => nameof(LicenseActivatedTitle);
        internal static string LicenseActivationFailed => nameof(LicenseActivationFailed);
        internal static string LicenseKeyPlaceholder => nameof(LicenseKeyPlaceholder);
        internal static string LicenseLoadFailedNeedInternet => nameof(LicenseLoadFailedNeedInternet);
        internal static string MetricUnknown => nameof(MetricUnknown);
        internal static string NoLicenseYetHeadline => nameof(NoLicenseYetHeadline);
        internal static string NoLicenseYetSubline => nameof(NoLicenseYetSubline);
        internal static string Remove => nameof(Remove);
        internal static string RemoveError => nameof(RemoveError);
        internal static string RemoveLicenseTitle => nameof(RemoveLicenseTitle);
        internal static string ToastReinstateFailed => nameof(ToastReinstateFailed);
        internal static string TortabexAccountNeedsSetupHeadline => nameof(TortabexAccountNeedsSetupHeadline);
        internal static string TortabexAccountNeedsSetupSubline => nameof(TortabexAccountNeedsSetupSubline);
        internal static string TortabexAccountReadyHeadline => nameof(TortabexAccountReadyHeadline);
        internal static string TortabexAccountReadySubline => nameof(TortabexAccountReadySubline);
        internal static string TortabexAccountUnverified => nameof(TortabexAccountUnverified);
        internal static string TortabexAccountVerified => nameof(TortabexAccountVerified);
        internal static string TortabexFinishSetup => nameof(TortabexFinishSetup);
        internal static string TortabexResendVerification => nameof(TortabexResendVerification);
        internal static string UnexpectedError => nameof(UnexpectedError);
        internal static string UpdateNotificationText => nameof(UpdateNotificationText);
        internal static string AccountLicenseCountFmt(int count) => string.Join(" ", nameof(AccountLicenseCountFmt), count);
        internal static string AccountLicensesEmpty(string email) => string.Join(" ", nameof(AccountLicensesEmpty), email);
        internal static string RemoveLicensePrompt(string maskedKey) => string.Join(" ", nameof(RemoveLicensePrompt), maskedKey);
        internal static string UpgradeOrOneToolFmt(decimal pay) => string.Join(" ", nameof(UpgradeOrOneToolFmt), pay);
        internal static string UpgradeToAllForCreditAppliedFmt(decimal credit, decimal listPrice) => string.Join(" ", nameof(UpgradeToAllForCreditAppliedFmt), credit, listPrice);
        internal static string UpgradeToAllForHeadlineFmt(decimal pay) => string.Join(" ", nameof(UpgradeToAllForHeadlineFmt), pay);
    }
}
