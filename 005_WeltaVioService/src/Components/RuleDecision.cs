/*
 * Two-valued rule outcome, Keep or Stub, with no attached behavior.
 */
namespace WeltaVio.Service.Components;

public enum RuleDecision
{
    Keep,
    Stub,
}
