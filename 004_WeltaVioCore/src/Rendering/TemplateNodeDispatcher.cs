/*
 * Maps each template node to a renderer method by matching the node's runtime type. A subclass
 * turns every node kind into one TOut by implementing all eighteen handlers. Callers pass nodes to
 * Dispatch and receive the matching handler's result.
 */
namespace WeltaVio.Core.Rendering;

public abstract class TemplateNodeDispatcher<TOut>
{
    /// <summary>
    /// Every handler is abstract, so a renderer does not compile until it covers all node kinds. A
    /// new node type needs a handler here, an arm in Dispatch and an override in each subclass.
    /// </summary>
    protected abstract TOut RenderVStack(VStack node);
    protected abstract TOut RenderHStack(HStack node);
    protected abstract TOut RenderBox(Box node);
    protected abstract TOut RenderAligned(Aligned node);
    protected abstract TOut RenderSpacer(Spacer node);
    protected abstract TOut RenderReplyConnector(ReplyConnectorNode node);
    protected abstract TOut RenderTextBlock(TextBlock node);
    protected abstract TOut RenderImageNode(ImageNode node);
    protected abstract TOut RenderOverlay(Overlay node);
    protected abstract TOut RenderMessageBubble(MessageBubble node);
    protected abstract TOut RenderPlaceholderBubble(PlaceholderBubble node);
    protected abstract TOut RenderReactionStrip(ReactionStrip node);
    protected abstract TOut RenderReactionParagraph(ReactionParagraph node);
    protected abstract TOut RenderDateSeparator(DateSeparator node);
    protected abstract TOut RenderLinkPreviewCard(LinkPreviewCard node);
    protected abstract TOut RenderContactCard(ContactCardNode node);
    protected abstract TOut RenderPollOptionRow(PollOptionRow node);
    protected abstract TOut RenderSuppressSearchHighlight(SuppressSearchHighlight node);

    /// <summary>
    /// Arms are tried in order and the first matching type wins, so if one listed node type derives
    /// from another, the derived arm must come first or its handler is never reached. A null node
    /// falls to the discard arm, where node.GetType() throws NullReferenceException rather than
    /// NotSupportedException.
    /// </summary>
    public TOut Dispatch(ITemplateNode node) => node switch
    {
        VStack        n => RenderVStack(n),
        HStack        n => RenderHStack(n),
        Box           n => RenderBox(n),
        Aligned       n => RenderAligned(n),
        Spacer        n => RenderSpacer(n),
        ReplyConnectorNode n => RenderReplyConnector(n),
        TextBlock     n => RenderTextBlock(n),
        ImageNode     n => RenderImageNode(n),
        Overlay       n => RenderOverlay(n),
        MessageBubble n => RenderMessageBubble(n),
        PlaceholderBubble n => RenderPlaceholderBubble(n),
        ReactionStrip n => RenderReactionStrip(n),
        ReactionParagraph n => RenderReactionParagraph(n),
        DateSeparator n => RenderDateSeparator(n),
        LinkPreviewCard n => RenderLinkPreviewCard(n),
        ContactCardNode n => RenderContactCard(n),
        PollOptionRow n => RenderPollOptionRow(n),
        SuppressSearchHighlight n => RenderSuppressSearchHighlight(n),
        _ => throw new NotSupportedException(
                $"TemplateNodeDispatcher<{typeof(TOut).Name}> has no handler for " +
                $"ITemplateNode subtype '{node.GetType().FullName}'. " +
                "Add a new abstract method and override it in all renderer subclasses."),
    };
}
