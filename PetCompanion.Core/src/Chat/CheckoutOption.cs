using System.Net.Http;
using System.Net.Http.Headers;
using PetCompanion.Core.Cloud;

namespace PetCompanion.Core.Chat;

/// <summary>One purchasable plan button for an upgrade offer.</summary>
public sealed record CheckoutOption(string Id, string Label, string Url);
