/*
 * Renders a form that adds a redaction rule to one view: a pattern text field, whole-word and
 * ignore-case checkboxes, and an add button. Typing updates the pattern on each keystroke, and the
 * button stays disabled until the pattern has non-blank text and a view id is set. A click sends
 * the trimmed pattern and both flags through the client, clears the field, then raises RuleAdded
 * so the parent can refresh. A parent can call FocusPatternAsync to move the caret into the field.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Redaction
{
    /// <summary>
    /// The Add rule form: a pattern field, the whole word / ignore case
    /// knobs, and the add button.
    /// </summary>
    public class RuleAddForm : ComponentBase
    {
        /// <summary>The redaction client.</summary>
        [Parameter, EditorRequired] public IRedactionClient? Client { get; set; }

        /// <summary>
        /// The view that receives new rules; while it is empty, CanAdd is false and adding is
        /// blocked.
        /// </summary>
        [Parameter, EditorRequired] public string ViewId { get; set; } = string.Empty;

        /// <summary>Fires after a rule was added, so the parent refreshes.</summary>
        [Parameter] public EventCallback RuleAdded { get; set; }

        private string _pattern = string.Empty;
        private bool _wholeWord;
        /// <summary>
        /// Ignore case starts checked and whole word unchecked; neither flag is reset after an add,
        /// so both carry over to the next rule.
        /// </summary>
        private bool _caseInsensitive = true;
        private ElementReference _patternInput;

        /// <summary>
        /// The stored pattern is untrimmed, so "   " is refused here, while "  foo " passes and is
        /// sent as "foo".
        /// </summary>
        private bool CanAdd => !string.IsNullOrWhiteSpace(_pattern) && !string.IsNullOrEmpty(ViewId);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "redaction-rule-add");
            builder.AddAttribute(2, "data-testid", "redaction-rule-editor");

            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "class", "redaction-rule-pattern-input");
            builder.AddAttribute(6, "data-testid", "redaction-rule-pattern-input");
            builder.AddAttribute(7, "placeholder", "Pattern to redact");
            builder.AddAttribute(8, "aria-label", "Rule pattern");
            builder.AddAttribute(9, "value", BindConverter.FormatValue(_pattern));
            // Binding on oninput rather than onchange lets CanAdd, and so the button's disabled
            // state, follow each keystroke instead of waiting for the field to lose focus.
            builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, value => _pattern = value!, _pattern));
            builder.SetUpdatesAttributeName("value");
            // Holds the input for FocusPatternAsync; until the first render it is still the
            // default reference.
            builder.AddElementReferenceCapture(11, element => _patternInput = element);
            builder.CloseElement();

            builder.OpenElement(13, "label");
            builder.AddAttribute(14, "class", "redaction-rule-knob");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "type", "checkbox");
            builder.AddAttribute(17, "checked", BindConverter.FormatValue(_wholeWord));
            builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => _wholeWord = value, _wholeWord));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(19, " Whole word");
            builder.CloseElement();

            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "redaction-rule-knob");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "checkbox");
            builder.AddAttribute(25, "checked", BindConverter.FormatValue(_caseInsensitive));
            builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => _caseInsensitive = value, _caseInsensitive));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(27, " Ignore case");
            builder.CloseElement();

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "btn btn-xs btn-primary redaction-rule-add-button");
            builder.AddAttribute(32, "data-testid", "redaction-rule-add-button");
            builder.AddAttribute(33, "disabled", !CanAdd);
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
            builder.AddContent(35, "Add rule");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>Put the caret in the pattern box. Best-effort.</summary>
        public async Task FocusPatternAsync()
        {
            try
            {
                // Runs through JS interop, which throws JSException when the element is not in the
                // page yet.
                await _patternInput.FocusAsync();
            }
            catch (JSException)
            {
                // Element not rendered yet; focusing is best-effort.
            }
        }

        private async Task AddAsync()
        {
            // A click that arrives while the pattern is blank or no view is set does nothing.
            if (!CanAdd)
            {
                return;
            }
            // If this call throws, the exception passes to the caller, the pattern stays in the
            // field and RuleAdded is not raised.
            await Client!.AddRuleAsync(ViewId, _pattern.Trim(), _wholeWord, _caseInsensitive);
            _pattern = string.Empty;
            await RuleAdded.InvokeAsync();
        }
    }
}
