/*
 * Enumerates the topics and goals a companion request can concern, with None and Learn as the zero
 * defaults.
 */
using PetCompanion.Core.Catalog;

namespace PetCompanion.Core.Chat
{
    public enum CompanionTopic
    {
        None,
        Pixels,
        Subscription,
        Licensing,
        Tools,
        Revit,
        Support,
        AIFeatures,
        Plan,
        Product
    }

    public enum CompanionGoal
    {
        Learn,
        Check,
        Acquire,
        Resolve,
        Diagnose
    }
}
