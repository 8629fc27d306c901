// Drag an inline image sideways to scale every thread image; release commits, Escape aborts,
// Ctrl/Cmd+Z inside the undo window restores the previous size.
const MIN = 0.25, MAX = 2.0, PX_PER_DOUBLING = 200;
const clamp = (s) => Math.min(MAX, Math.max(MIN, s));

export function init(dotnetRef, threadSelector) {
    const thread = document.querySelector(threadSelector);
    if (!thread) { return null; }
    let scale = 1, drag = null;

    const show = (s) => thread.style.setProperty('--img-scale', String(s));
    const onDown = (e) => {
        if (e.button !== 0 || !(e.target instanceof HTMLImageElement)) { return; }
        drag = { x: e.clientX, from: scale, started: performance.now(), value: scale };
        e.target.setPointerCapture?.(e.pointerId);
        e.preventDefault();
    };
    const onMove = (e) => {
        if (!drag) { return; }
        drag.value = clamp(drag.from * Math.pow(2, (e.clientX - drag.x) / PX_PER_DOUBLING));
        show(drag.value);
    };
    const onUp = () => {
        if (!drag) { return; }
        const done = drag;
        drag = null;
        if (Math.abs(done.value - done.from) < 0.01) { show(scale); return; }
        dotnetRef.invokeMethodAsync('OnScaleCommit', done.value, performance.now() - done.started);
    };
    const onKey = (e) => {
        if (e.key === 'Escape' && drag) {
            drag = null;
            show(scale);
            dotnetRef.invokeMethodAsync('OnScaleAbort');
        } else if (e.key === 'z' && (e.ctrlKey || e.metaKey) && !e.shiftKey) {
            dotnetRef.invokeMethodAsync('OnUndoRequested');
        }
    };

    thread.addEventListener('pointerdown', onDown);
    window.addEventListener('pointermove', onMove);
    window.addEventListener('pointerup', onUp);
    window.addEventListener('keydown', onKey);
    return {
        setScale(s) { scale = clamp(s); if (!drag) { show(scale); } },
        dispose() {
            thread.removeEventListener('pointerdown', onDown);
            window.removeEventListener('pointermove', onMove);
            window.removeEventListener('pointerup', onUp);
            window.removeEventListener('keydown', onKey);
        }
    };
}
