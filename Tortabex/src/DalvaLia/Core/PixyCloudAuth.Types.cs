global using TortabexCloudAuth = DalvaLia.Core.PixyCloudAuth;
using System;
using System.Collections.Generic;

namespace DalvaLia.Core;

/// <summary>The account data the cloud calls read, and the service's replies they parse.</summary>
public static partial class PixyCloudAuth
{
    public sealed class CloudDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime? LastSeen { get; set; }
        public bool IsThisDevice { get; set; }
        public bool IsPrimary { get; set; }
    }

    public sealed class DeviceList
    {
        public int MaxDevices { get; set; }
        public int ActiveCount { get; set; }
        public List<CloudDevice> Devices { get; } = new();
    }

    public sealed class LicenseAccount
    {
        public string Email { get; set; }
        public bool HasPassword { get; set; }
    }

    public sealed class LicenseDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime? LastSeen { get; set; }
        public string LicenseKey { get; set; }
        public string Tool { get; set; }
        public int MaxDevices { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsThisDevice { get; set; }
        public bool CanRelease { get; set; }
        public int? ReleasesUsed { get; set; }
        public int? ReleasesLimit { get; set; }
    }

    public sealed class AccountLicense
    {
        public string LicenseKey { get; set; }
        public string Tool { get; set; }
        public string Status { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int MaxDevices { get; set; }
        public int ActiveDevices { get; set; }
        public bool ActiveOnThisDevice { get; set; }
        public string PlanBilling { get; set; }
        public string ProductId { get; set; }
        public bool IsTrial { get; set; }
    }

    public sealed class CloudProfile
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string CustomDisplayName { get; set; }
        public bool HasPassword { get; set; }
        public DateTime? MemberSince { get; set; }
    }

    /// <summary>Pixels left this period; Allowance includes the top-up, MonthlyAllowance does not.</summary>
    public sealed class PixelBalance
    {
        public int Balance { get; set; }
        public int Allowance { get; set; }
        public int MonthlyAllowance { get; set; }
        public int Topup { get; set; }
        public int Used { get; set; }
        public DateTime? RenewsAt { get; set; }
        public string Plan { get; set; }
        public bool Lapsed { get; set; }
        public DateTime? DataDeleteAt { get; set; }
        public bool ConfirmedNoPlan { get; set; }
    }

    /// <summary>A subscription plan the plan cards offer: its checkout price and slugs, the pixels
    /// it gives and the tool seats it includes or adds.</summary>
    public sealed class PlanInfo
    {
        public string Slug { get; set; }
        public string ToolkitSlug { get; set; }
        public string Name { get; set; }
        public string PriceId { get; set; }
        public decimal MonthlyPriceUsd { get; set; }
        public decimal ToolkitAddUsd { get; set; }
        public int Pixels { get; set; }
        public int ToolSeats { get; set; }
        public bool ToolsIncluded { get; set; }
        public bool HasToolkitOption { get; set; }
    }

    public sealed class SupportMessage
    {
    }

    private sealed class AuthResponse
    {
        public bool Success { get; set; }
        public string Token { get; set; }
        public string Error { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool NeedsCodeSignIn { get; set; }
    }

    private sealed class PixelsResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int? Balance { get; set; }
        public int? Allowance { get; set; }
        public int? Topup { get; set; }
        public int? Used { get; set; }
        public int? TopupUsed { get; set; }
        public string RenewsAt { get; set; }
        public string Plan { get; set; }
        public bool Lapsed { get; set; }
        public string DataDeleteAt { get; set; }
    }

    private sealed class DevicesResponse
    {
        public bool Success { get; set; }
        public int MaxDevices { get; set; }
        public int ActiveCount { get; set; }
        public List<CloudDevice> Devices { get; set; }
    }

    private sealed class LicenseDevicesResponse
    {
        public bool Success { get; set; }
        public List<LicenseDevice> Devices { get; set; }
    }

    private sealed class MyLicensesResponse
    {
        public bool Success { get; set; }
        public List<AccountLicense> Licenses { get; set; }
    }

    private sealed class LicenseEmailResponse
    {
        public bool Success { get; set; }
        public string Email { get; set; }
        public bool HasPassword { get; set; }
    }

    private sealed class ProfileResponse
    {
        public bool Success { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string CustomDisplayName { get; set; }
        public bool HasPassword { get; set; }
        public string MemberSince { get; set; }
    }

    private sealed class ReleaseResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public bool ReleasedSelf { get; set; }
    }

    private sealed class SupportThreadResponse
    {
        public bool Success { get; set; }
        public List<SupportMessage> Messages { get; set; }
    }

    private sealed class SupportUnreadResponse
    {
        public int Unread { get; set; }
    }

    private sealed class SupportGenericResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    private sealed class SupportTicketResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string Ticket_token { get; set; }
        public bool Verification_required { get; set; }
    }
}

/// <summary>This computer's Windows machine id, sent with licence-device reads.</summary>
internal static class HardwareInfo
{
    internal static string ReadMachineId()
        => Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
}
