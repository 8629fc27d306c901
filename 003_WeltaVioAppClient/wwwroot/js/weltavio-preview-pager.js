// Tracks which export preview page fills most of the pages pane (1-based) and scrolls to a page.
export function init(dotnetRef, pagesSelector, slotSelector) {
    const pane = document.querySelector(pagesSelector);
    if (!pane) { return null; }
    let focused = 1, frame = 0;
    const slots = () => Array.from(pane.querySelectorAll(slotSelector));

    const measure = () => {
        frame = 0;
        const box = pane.getBoundingClientRect();
        let best = 0, bestVisible = -1;
        slots().forEach((slot, i) => {
            const r = slot.getBoundingClientRect();
            const visible = Math.min(r.bottom, box.bottom) - Math.max(r.top, box.top);
            if (visible > bestVisible) { bestVisible = visible; best = i; }
        });
        if (bestVisible > 0 && best + 1 !== focused) {
            focused = best + 1;
            dotnetRef.invokeMethodAsync('OnFocusedPageChanged', focused);
        }
    };
    const onScroll = () => { if (!frame) { frame = requestAnimationFrame(measure); } };
    pane.addEventListener('scroll', onScroll, { passive: true });

    return {
        scrollToPage(page) {
            const slot = slots()[page - 1];
            if (slot) { focused = page; slot.scrollIntoView({ block: 'start' }); }
        },
        reset() { focused = 1; pane.scrollTop = 0; },
        dispose() {
            if (frame) { cancelAnimationFrame(frame); }
            pane.removeEventListener('scroll', onScroll);
        }
    };
}
