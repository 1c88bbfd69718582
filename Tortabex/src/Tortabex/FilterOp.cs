namespace Tortabex;

/// <summary>
/// The comparison a selection filter rule makes; <see cref="FilterRule.Labels"/> lists them in this order.
/// </summary>
internal enum FilterOp
{
    Listed,
    EqualsValue,
    NotEquals,
    Contains,
    DoesNotContain,
    StartsWith,
    EndsWith,
    Greater,
    AtLeast,
    Less,
    AtMost,
    Between,
    Empty,
    NotEmpty,
}
