using System;

namespace WeltaVio.Core.Attributes;

/// <summary>
/// Only one per class, and the attribute is not restricted to message types. All properties are
/// init-only, so they are fixed at declaration.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class MessageContractAttribute : Attribute
{
    /// <summary>
    /// Expected response type for request messages.
    /// </summary>
    public Type? ResponseType { get; init; }
    
    /// <summary>
    /// Protocol version this message contract is tied to.
    /// Defaults to "1.0.0".
    /// </summary>
    public string Version { get; init; } = "1.0.0";
    
    /// <summary>
    /// Minimum protocol version required to send/receive this message.
    /// If not specified, no version constraint.
    /// </summary>
    public string? MinimumVersion { get; init; }
    
    /// <summary>
    /// Whether this message type is deprecated.
    /// Deprecated messages should not be internally generated.
    /// </summary>
    public bool Deprecated { get; init; }
    
    /// <summary>
    /// Replacement message type if this one is deprecated.
    /// </summary>
    public string? ReplacedBy { get; init; }
}
