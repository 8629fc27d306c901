// Reports the label of the last date divider scrolled past the top of the thread.
export function init(dotnetRef, scrollSelector, dividerSelector) {
    let scroller = null, last = null, frame = 0;

    const report = () => {
        frame = 0;
        if (!scroller) { return; }
        const top = scroller.getBoundingClientRect().top;
        let label = null;
        for (const divider of scroller.querySelectorAll(dividerSelector)) {
            if (divider.getBoundingClientRect().top - top > 1) { break; }
            label = divider.textContent.trim();
        }
        label = label ?? scroller.querySelector(dividerSelector)?.textContent.trim() ?? '';
        if (label !== last) {
            last = label;
            dotnetRef.invokeMethodAsync('OnViewportDateChanged', label);
        }
    };
    const onScroll = () => { if (!frame) { frame = requestAnimationFrame(report); } };

    // The thread may render after the pill; attach once it exists.
    const attach = () => {
        scroller = document.querySelector(scrollSelector);
        if (scroller) { scroller.addEventListener('scroll', onScroll, { passive: true }); report(); return true; }
        return false;
    };
    const poll = attach() ? 0 : setInterval(() => { if (attach()) { clearInterval(poll); } }, 250);

    return {
        dispose() {
            clearInterval(poll);
            if (frame) { cancelAnimationFrame(frame); }
            scroller?.removeEventListener('scroll', onScroll);
        }
    };
}
