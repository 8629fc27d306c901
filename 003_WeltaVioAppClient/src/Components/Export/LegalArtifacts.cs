/*
 * Renders the legal and forensic part of the export dialog as a hand-built Blazor render tree and
 * writes each control's change straight into the ExportTemplate passed in by the parent. Every
 * change handler goes through OnChange, which wraps a field setter in an EventCallback, and then
 * through Set. Set drops the change while the tab is locked; otherwise it mutates the template and
 * raises TemplateChanged so the parent can react. The lock state comes from LockedOverride when it
 * is given and from the injected entitlement service otherwise, and it is re-read on each render
 * and each change. The select lists come from static tables of Choice records, so each table's
 * order is the order shown.
 */
using WeltaVio.App.Client.Services.Entitlement;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The Legal/Forensic export-dialog tab.
///
/// Fully paywall-gated: every artifact control sits inside a single <c>fieldset</c> that is
/// disabled while the user is locked, and the locked badge links to
/// <see cref="IEntitlementService.SubscriptionUrl"/>. When the matter metadata aspect is not
/// part of the product, a Legal Export Pack banner offers the add-on.
/// </summary>
public class LegalArtifacts : ComponentBase
{
    /// <summary>Manifest depth, least to most forensic.</summary>
    private static readonly Choice<ManifestMode>[] ManifestModes =
    [
        new(ManifestMode.None,      "None",                "export-legal-manifest-none"),
        new(ManifestMode.Manifest,  "Manifest",            "export-legal-manifest-plain"),
        new(ManifestMode.Sha256,    "Manifest + SHA-256",  "export-legal-manifest-hashes"),
    ];

    /// <summary>The six placements: header/footer × left/center/right.</summary>
    private static readonly Choice<BatesPlacement>[] BatesPlacements =
    [
        new(BatesPlacement.HeaderLeft,    "Header left",   "export-bates-placement-header-left"),
        new(BatesPlacement.HeaderCenter,  "Header center", "export-bates-placement-header-center"),
        new(BatesPlacement.HeaderRight,   "Header right",  "export-bates-placement-header-right"),
        new(BatesPlacement.FooterLeft,    "Footer left",   "export-bates-placement-footer-left"),
        new(BatesPlacement.FooterCenter,  "Footer center", "export-bates-placement-footer-center"),
        new(BatesPlacement.FooterRight,   "Footer right",  "export-bates-placement-footer-right"),
    ];

    /// <summary>The three separator formats.</summary>
    private static readonly Choice<BatesSeparator>[] BatesSeparators =
    [
        new(BatesSeparator.None,       "None — ABC000123",    "export-bates-separator-none"),
        new(BatesSeparator.Hyphen,     "Hyphen — ABC-000123", "export-bates-separator-hyphen"),
        new(BatesSeparator.Underscore, "Underscore — ABC_000123",
            "export-bates-separator-underscore"),
    ];

    /// <summary>The template being edited in place.</summary>
    [Parameter, EditorRequired] public ExportTemplate Template { get; set; } = default!;

    /// <summary>
    /// Notifies that <see cref="Template"/> was mutated in place.
    /// </summary>
    [Parameter] public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// When unset, locked state is derived from the injected <see cref="IEntitlementService"/>
    /// - i.e. from <c>Entitlement.IsFree</c>.
    /// </summary>
    [Parameter] public bool? LockedOverride { get; set; }

    /// <summary>
    /// Whether the matter metadata aspect is part of this product. When false, a Legal Export
    /// Pack banner offering the add-on is shown above the controls. Default <c>true</c>.
    /// </summary>
    [Parameter] public bool BindMatterMetadataEnabled { get; set; } = true;

    /// <summary>
    /// Serves as the lock fallback through IsFree and as the link target of both the badge and the
    /// add-on button. It is read each time the tree is built rather than cached, so IsLocked and
    /// the links follow the service's current values on every render.
    /// </summary>
    [Inject] private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Whether every control of the tab is locked.
    /// </summary>
    private bool IsLocked => LockedOverride ?? Entitlement.IsFree;

    /// <summary>
    /// CSS class for a detail block: hidden unless its toggle is active.
    /// </summary>
    private static string Reserved(bool active) => active ? string.Empty : "export-reserved--hidden";

    /// <summary>
    /// Template must be set before the first render, because the Bates toggle reads it without a
    /// null check. Sequence numbers are fixed per call site and must stay unique and constant
    /// across renders, because the diff matches frames by them. The loops below reuse the same
    /// numbers on every pass, which is how repeated content is expected to look. Every OpenElement
    /// has a matching CloseElement, so a new element needs fresh sequence numbers and a close in
    /// the right place.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outer wrapper; the header, the optional banner and the fieldset are its children in that
        // order, and it stays open until the last CloseElement of the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-legal-artifacts");
        builder.AddAttribute(2, "data-testid", "export-legal-artifacts");
        builder.AddAttribute(3, "data-zoom-target", "export-legal-panel");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "export-legal-header");
        builder.AddMarkupContent(6, "<span class=\"export-field-label\">Legal &amp; forensic</span>");
        // The badge exists only while locked. When unlocked, sequence numbers 7 to 14 are simply
        // absent from the tree, which the diff handles because those numbers stay reserved for
        // this block.
        if (IsLocked)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "export-locked-badge");
            builder.AddAttribute(9, "data-testid", "export-legal-locked");
            builder.AddMarkupContent(10, " Complete — ");
            builder.OpenElement(11, "a");
            // Same SubscriptionUrl as the add-on button below, so both links lead to one target;
            // the badge sits outside the fieldset and stays clickable while the tab is locked.
            builder.AddAttribute(12, "href", Entitlement.SubscriptionUrl);
            builder.AddAttribute(13, "data-testid", "export-legal-upsell");
            builder.AddContent(14, "open this");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Depends only on BindMatterMetadataEnabled, not on IsLocked, so a locked user without the
        // matter aspect sees both the badge and this banner. The flag neither hides nor disables
        // any control, and the matter inputs further down render either way.
        if (!BindMatterMetadataEnabled)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "export-lep-banner export-lep-banner--tab");
            builder.AddAttribute(17, "data-testid", "export-legal-lep-banner");
            // AddMarkupContent inserts its string as raw HTML, so entities such as the lock glyph
            // are written already escaped. AddContent, used for the price, escapes its text
            // instead.
            builder.AddMarkupContent(18, "<span class=\"export-lock-glyph\" aria-hidden=\"true\">&#x1F512;</span> ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "export-lep-copy");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "export-lep-heading");
            builder.AddMarkupContent(23, "Legal Export Pack opens these options — ");
            // The price text appears twice, here and in the button label below, so changing it
            // means editing both calls.
            builder.AddContent(24, "$149/yr");
            builder.CloseElement();
            builder.AddMarkupContent(25, " ");
            builder.AddMarkupContent(26, "<span class=\"export-lep-body\">"
                + " Bind a matter to every page: case and attorney metadata, Bates numbering, the"
                + " affidavit cover page, and a hash manifest that stands up in a filing. </span>");
            builder.CloseElement();
            builder.AddMarkupContent(27, " ");
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "class", "btn btn-sm btn-primary export-lep-action");
            builder.AddAttribute(30, "data-testid", "export-legal-pack-checkout");
            builder.AddAttribute(31, "href", Entitlement.SubscriptionUrl);
            builder.AddMarkupContent(32, "Add Legal Pack — ");
            builder.AddContent(33, "$149/yr");
            builder.CloseElement();
            builder.CloseElement();
        }

        // A disabled fieldset disables every form control it contains, so all inputs and selects
        // from here to its close share this one lock. The header badge link and the banner button
        // sit above it and stay usable.
        builder.OpenElement(34, "fieldset");
        builder.AddAttribute(35, "class", "export-legal-body");
        // A bool attribute is rendered as present when true and omitted when false, so an unlocked
        // tab carries no disabled attribute at all.
        builder.AddAttribute(36, "disabled", IsLocked);

        // Bates numbering toggle
        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "export-toggle");
        builder.AddAttribute(39, "data-testid", "export-legal-bates");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "type", "checkbox");
        // The checked state flows one way from the template. The user's new state returns through
        // onchange, is written by ToBool, and the re-render then sets checked again from the
        // template.
        builder.AddAttribute(42, "checked", Template.BatesNumbering);
        // The lambda only says which field to write and how to convert the event; OnChange and Set
        // decide whether it runs, so a locked tab never reaches this assignment.
        builder.AddAttribute(43, "onchange", OnChange((t, e) => t.BatesNumbering = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");
        builder.AddMarkupContent(45, "<span>Bates numbering</span>");
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");

        // Bates detail block
        builder.OpenElement(47, "div");
        // Reserved gives an empty string when Bates numbering is on and the hiding class when it
        // is off. For example, BatesNumbering false yields "export-legal-subfield
        // export-bates-detail export-reserved--hidden". The block is always rendered, so its
        // inputs keep their values while the toggle is off.
        builder.AddAttribute(48, "class", "export-legal-subfield export-bates-detail " + Reserved(Template.BatesNumbering));
        builder.AddAttribute(49, "data-testid", "export-bates-detail");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "export-field");
        builder.AddMarkupContent(52, "<label for=\"export-bates-prefix\">Bates prefix</label> ");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "id", "export-bates-prefix");
        builder.AddAttribute(55, "type", "text");
        builder.AddAttribute(56, "data-testid", "export-bates-prefix");
        // The value is written from the template on each render. The handler is onchange rather
        // than oninput, so a text input commits on blur or Enter, not on every keystroke.
        builder.AddAttribute(57, "value", Template.BatesPrefix);
        builder.AddAttribute(58, "onchange", OnChange((t, e) => t.BatesPrefix = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, " ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "export-field");
        builder.AddMarkupContent(62, "<label for=\"export-bates-start\">Start number</label> ");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "id", "export-bates-start");
        builder.AddAttribute(65, "type", "number");
        builder.AddAttribute(66, "min", "1");
        builder.AddAttribute(67, "data-testid", "export-bates-start");
        // The integer start number is written as the input's value; the browser's min only shapes
        // the spinner and its validation hint.
        builder.AddAttribute(68, "value", Template.BatesStartNumber);
        // ParseInt gets the event, the current start number and the range 1 to int.MaxValue,
        // matching the min attribute above.
        builder.AddAttribute(69, "onchange", OnChange((t, e) =>
            t.BatesStartNumber = TemplateFieldEvents.ParseInt(e, t.BatesStartNumber, 1, int.MaxValue)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, " ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "export-field");
        builder.AddMarkupContent(73, "<label for=\"export-bates-padding\">Padding width</label> ");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "id", "export-bates-padding");
        builder.AddAttribute(76, "type", "number");
        builder.AddAttribute(77, "min", "1");
        builder.AddAttribute(78, "max", "12");
        builder.AddAttribute(79, "data-testid", "export-bates-padding");
        builder.AddAttribute(80, "value", Template.BatesPaddingWidth);
        // The range 1 to 12 passed to ParseInt mirrors the min and max attributes. The separator
        // labels show a width of six: prefix ABC, start 123 and width 6 give 123 padded to 000123,
        // so ABC000123.
        builder.AddAttribute(81, "onchange", OnChange((t, e) =>
            t.BatesPaddingWidth = TemplateFieldEvents.ParseInt(e, t.BatesPaddingWidth, 1, 12)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, " ");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "export-field");
        builder.AddMarkupContent(85, "<label for=\"export-bates-placement\">Placement</label> ");
        // The select has no value attribute of its own. The shown choice comes from the selected
        // flag on each option, which is true only for the option equal to the template's current
        // placement.
        builder.OpenElement(86, "select");
        builder.AddAttribute(87, "id", "export-bates-placement");
        builder.AddAttribute(88, "data-testid", "export-bates-placement");
        // ParseEnum receives the posted option value together with the current placement.
        builder.AddAttribute(89, "onchange", OnChange((t, e) =>
            t.BatesPlacement = TemplateFieldEvents.ParseEnum<BatesPlacement>(e, t.BatesPlacement)));
        // Options appear in BatesPlacements order, and each pass reuses sequence numbers 90 to 93.
        foreach (var choice in BatesPlacements)
        {
            builder.OpenElement(90, "option");
            builder.AddAttribute(91, "value", choice.Value);
            builder.AddAttribute(92, "selected", Template.BatesPlacement == choice.Value);
            builder.AddContent(93, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, " ");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "export-field");
        builder.AddMarkupContent(97, "<label for=\"export-bates-separator\">Separator</label> ");
        builder.OpenElement(98, "select");
        builder.AddAttribute(99, "id", "export-bates-separator");
        builder.AddAttribute(100, "data-testid", "export-bates-separator");
        builder.AddAttribute(101, "onchange", OnChange((t, e) =>
            t.BatesSeparator = TemplateFieldEvents.ParseEnum<BatesSeparator>(e, t.BatesSeparator)));
        foreach (var choice in BatesSeparators)
        {
            builder.OpenElement(102, "option");
            builder.AddAttribute(103, "value", choice.Value);
            // Only the separator options emit the per-option test id from their Choice record.
            builder.AddAttribute(104, "data-testid", choice.TestId);
            builder.AddAttribute(105, "selected", Template.BatesSeparator == choice.Value);
            builder.AddContent(106, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(107, " ");

        // PDF/A toggle
        builder.OpenElement(108, "label");
        builder.AddAttribute(109, "class", "export-toggle");
        builder.AddAttribute(110, "data-testid", "export-legal-pdfa");
        builder.OpenElement(111, "input");
        builder.AddAttribute(112, "type", "checkbox");
        builder.AddAttribute(113, "checked", Template.OutputFormatPdfA);
        builder.AddAttribute(114, "onchange", OnChange((t, e) => t.OutputFormatPdfA = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(115, " ");
        builder.AddMarkupContent(116, "<span>PDF/A archival format</span>");
        builder.CloseElement();
        builder.AddMarkupContent(117, " ");

        // Hash manifest
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "export-field");
        builder.AddAttribute(120, "data-testid", "export-legal-manifest");
        builder.AddMarkupContent(121, "<label for=\"export-legal-manifest-mode\">Hash manifest</label> ");
        builder.OpenElement(122, "select");
        builder.AddAttribute(123, "id", "export-legal-manifest-mode");
        builder.AddAttribute(124, "data-testid", "export-legal-manifest-mode");
        // Handled like the Bates selects: ParseEnum gets the posted value and the current manifest
        // mode.
        builder.AddAttribute(125, "onchange", OnChange((t, e) =>
            t.ManifestMode = TemplateFieldEvents.ParseEnum<ManifestMode>(e, t.ManifestMode)));
        // Options follow ManifestModes order, so None comes first; the selected flag marks the
        // template's current mode.
        foreach (var choice in ManifestModes)
        {
            builder.OpenElement(126, "option");
            builder.AddAttribute(127, "value", choice.Value);
            builder.AddAttribute(128, "selected", Template.ManifestMode == choice.Value);
            builder.AddContent(129, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, " ");

        // Affidavit cover page toggle
        builder.OpenElement(131, "label");
        builder.AddAttribute(132, "class", "export-toggle");
        builder.AddAttribute(133, "data-testid", "export-legal-affidavit");
        builder.OpenElement(134, "input");
        builder.AddAttribute(135, "type", "checkbox");
        builder.AddAttribute(136, "checked", Template.IncludeAffidavitCoverPage);
        // Same one-way pattern as the other toggles: checked comes from the template, and the
        // change is written back through ToBool behind the lock check.
        builder.AddAttribute(137, "onchange", OnChange((t, e) => t.IncludeAffidavitCoverPage = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(138, " ");
        builder.AddMarkupContent(139, "<span>Affidavit-of-authenticity cover page</span>");
        builder.CloseElement();
        builder.AddMarkupContent(140, " ");

        // Metadata CSV toggle
        builder.OpenElement(141, "label");
        builder.AddAttribute(142, "class", "export-toggle");
        builder.AddAttribute(143, "data-testid", "export-legal-metadata-csv");
        builder.OpenElement(144, "input");
        builder.AddAttribute(145, "type", "checkbox");
        builder.AddAttribute(146, "checked", Template.IncludeMetadataCsv);
        builder.AddAttribute(147, "onchange", OnChange((t, e) => t.IncludeMetadataCsv = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(148, " ");
        builder.AddMarkupContent(149, "<span>Per-message metadata CSV</span>");
        builder.CloseElement();
        builder.AddMarkupContent(150, " ");

        // Full-resolution attachments toggle
        builder.OpenElement(151, "label");
        builder.AddAttribute(152, "class", "export-toggle");
        builder.AddAttribute(153, "data-testid", "export-legal-fullres");
        builder.OpenElement(154, "input");
        builder.AddAttribute(155, "type", "checkbox");
        builder.AddAttribute(156, "checked", Template.IncludeFullResAttachments);
        builder.AddAttribute(157, "onchange", OnChange((t, e) => t.IncludeFullResAttachments = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(158, " ");
        builder.AddMarkupContent(159, "<span>Full-resolution attachment bundle</span>");
        builder.CloseElement();
        builder.AddMarkupContent(160, " ");

        // Device-provenance footer toggle
        builder.OpenElement(161, "label");
        builder.AddAttribute(162, "class", "export-toggle");
        builder.AddAttribute(163, "data-testid", "export-legal-provenance");
        builder.OpenElement(164, "input");
        builder.AddAttribute(165, "type", "checkbox");
        builder.AddAttribute(166, "checked", Template.IncludeDeviceProvenanceFooter);
        builder.AddAttribute(167, "onchange", OnChange((t, e) => t.IncludeDeviceProvenanceFooter = TemplateFieldEvents.ToBool(e)));
        builder.CloseElement();
        builder.AddMarkupContent(168, " ");
        builder.AddMarkupContent(169, "<span>Device-provenance footer</span>");
        builder.CloseElement();
        builder.AddMarkupContent(170, " ");

        // Matter metadata
        builder.OpenElement(171, "div");
        // The matter fields are plain text inputs stored through AsText. They sit inside the
        // fieldset, so they lock together with the rest.
        builder.AddAttribute(172, "class", "export-legal-matter");
        builder.AddAttribute(173, "data-testid", "export-legal-matter");

        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "export-field");
        builder.AddMarkupContent(176, "<label for=\"export-matter-case-name\">Case name</label> ");
        builder.OpenElement(177, "input");
        builder.AddAttribute(178, "id", "export-matter-case-name");
        builder.AddAttribute(179, "type", "text");
        builder.AddAttribute(180, "data-testid", "export-matter-case-name");
        builder.AddAttribute(181, "value", Template.CaseName);
        builder.AddAttribute(182, "onchange", OnChange((t, e) => t.CaseName = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(183, " ");

        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "export-field");
        builder.AddMarkupContent(186, "<label for=\"export-matter-case-number\">Case number</label> ");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "id", "export-matter-case-number");
        builder.AddAttribute(189, "type", "text");
        builder.AddAttribute(190, "data-testid", "export-matter-case-number");
        builder.AddAttribute(191, "value", Template.CaseNumber);
        builder.AddAttribute(192, "onchange", OnChange((t, e) => t.CaseNumber = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, " ");

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "export-field");
        builder.AddMarkupContent(196, "<label for=\"export-matter-attorney\">Attorney</label> ");
        builder.OpenElement(197, "input");
        builder.AddAttribute(198, "id", "export-matter-attorney");
        builder.AddAttribute(199, "type", "text");
        builder.AddAttribute(200, "data-testid", "export-matter-attorney");
        builder.AddAttribute(201, "value", Template.AttorneyName);
        builder.AddAttribute(202, "onchange", OnChange((t, e) => t.AttorneyName = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, " ");

        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "export-field");
        builder.AddMarkupContent(206, "<label for=\"export-matter-bar\">Attorney bar #</label> ");
        builder.OpenElement(207, "input");
        builder.AddAttribute(208, "id", "export-matter-bar");
        builder.AddAttribute(209, "type", "text");
        builder.AddAttribute(210, "data-testid", "export-matter-bar");
        builder.AddAttribute(211, "value", Template.AttorneyBarNumber);
        builder.AddAttribute(212, "onchange", OnChange((t, e) => t.AttorneyBarNumber = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(213, " ");

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "export-field");
        builder.AddMarkupContent(216, "<label for=\"export-matter-jurisdiction\">Jurisdiction</label> ");
        builder.OpenElement(217, "input");
        builder.AddAttribute(218, "id", "export-matter-jurisdiction");
        builder.AddAttribute(219, "type", "text");
        builder.AddAttribute(220, "data-testid", "export-matter-jurisdiction");
        builder.AddAttribute(221, "value", Template.Jurisdiction);
        builder.AddAttribute(222, "onchange", OnChange((t, e) => t.Jurisdiction = TemplateFieldEvents.AsText(e)));
        builder.CloseElement();
        builder.CloseElement();

        // Closes the matter block. The two closes that follow end the fieldset and then the outer
        // wrapper, and their order must mirror the opens above.
        builder.CloseElement();

        // An extra or missing close here would shift every later frame and unbalance the tree.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a typed change callback with this component as receiver, so the component re-renders
    /// after the handler finishes. The ChangeEventArgs is captured in the closure and handed to
    /// apply along with the template, which keeps every handler going through Set and its lock
    /// check.
    /// </summary>
    private EventCallback<ChangeEventArgs> OnChange(Action<ExportTemplate, ChangeEventArgs> apply) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(t => apply(t, e)));

    /// <summary>
    /// The steps run in a fixed order: check the lock, mutate, then notify. The mutation goes into
    /// the Template instance itself, with no copy made first. If the parent supplied no
    /// TemplateChanged delegate, InvokeAsync completes without doing anything.
    /// </summary>
    private async Task Set(Action<ExportTemplate> mutate)
    {
        // Defence in depth: the controls are disabled, but never lean on the attribute alone.
        if (IsLocked)
            return;

        // Reached only when unlocked. A change event fired despite the disabled attribute returns
        // earlier, leaving the template untouched and raising no TemplateChanged.
        mutate(Template);
        await TemplateChanged.InvokeAsync();
    }

    /// <summary>
    /// Value is compared with the template field to mark the selected option and is what each
    /// option posts. Label is added as escaped text. TestId is emitted only for the separator
    /// options.
    /// </summary>
    private sealed record Choice<TValue>(TValue Value, string Label, string TestId);
}
