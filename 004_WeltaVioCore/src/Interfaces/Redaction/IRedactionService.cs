namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// The whole redaction surface: views, rules and resolution behind one service.
/// </summary>
public interface IRedactionService : IRedactionViewService, IRedactionRuleService, IRedactionResolutionService
{
}
