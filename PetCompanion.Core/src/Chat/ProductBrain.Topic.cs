/*
 * Adds a private five-member Topic enum to the partial ProductBrain class.
 */
namespace PetCompanion.Core.Chat;

public sealed partial class ProductBrain : IPetBrain
{
    private enum Topic { Inventory, Plan, Activation, Expiry, Devices }
}
