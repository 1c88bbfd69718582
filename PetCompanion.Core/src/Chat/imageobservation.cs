using PetCompanion.Core.Catalog;
using PetCompanion.Core.Navigation;

namespace PetCompanion.Core.Chat
{
    /// <summary>Whether a gate let a request through.</summary>
    public enum AppliedGate { Pending, Allowed, Denied, Unavailable, Closed, NoDecision, Open, Premium, Unknown }

    /// <summary>Whether a capability needs explicit approval.</summary>
    public enum CapabilityApproval { None, Explicit }

    /// <summary>What a capability affects.</summary>
    public enum CapabilityEffect { Observation, Recommendation, Settings, Navigation, Selection, Model, Workflow }

    /// <summary>The kind of a capability.</summary>
    public enum CapabilityKind { Read, Navigation, Selection, ModelOperation, Workflow }
}
