// Global functions the client calls through JS interop. (weltavioShellInterop is installed by the
// desktop shell; in a plain browser it is absent and the client carries on without it.)
(function () {
    'use strict';

    // --- session and theme --------------------------------------------------------------------
    window.weltavioReadBootstrapToken = function () {
        var meta = document.querySelector('meta[name="weltavio-bootstrap-token"]');
        return meta ? meta.getAttribute('content') || '' : '';
    };

    window.weltavioSetTheme = function (theme) {
        document.documentElement.setAttribute('data-theme', theme === 'dark' ? 'dark' : 'light');
    };

    window.weltavioPrefersDarkScheme = function () {
        return !!(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
    };

    window.weltavioFocus = {
        byTestId: function (testId) {
            var el = document.querySelector('[data-testid="' + CSS.escape(testId) + '"]');
            if (el) { el.focus(); }
        }
    };

    // --- scrolling ------------------------------------------------------------------------------
    window.weltavioReadScrollPosition = function (el) {
        if (!el) { return null; }
        return {
            atTop: el.scrollTop <= 1,
            atBottom: el.scrollHeight - el.scrollTop - el.clientHeight <= 1,
            scrollTop: el.scrollTop,
            scrollHeight: el.scrollHeight,
            clientHeight: el.clientHeight
        };
    };

    window.weltavioScrollToTop = function (el) {
        if (!el) { return false; }
        el.scrollTop = 0;
        return true;
    };

    window.weltavioScrollToBottom = function (el) {
        if (!el) { return false; }
        el.scrollTop = el.scrollHeight;
        return true;
    };

    // Keeps the same distance from the bottom after older messages were prepended.
    window.weltavioRestoreScrollFromBottom = function (el, distanceFromBottom) {
        if (!el) { return false; }
        el.scrollTop = Math.max(0, el.scrollHeight - el.clientHeight - distanceFromBottom);
        return true;
    };

    window.weltavioScrollToMessage = function (messageId) {
        var el = document.querySelector('[data-redaction-message-id="' + CSS.escape(messageId) + '"]');
        if (!el) { return false; }
        el.scrollIntoView({ block: 'center' });
        return true;
    };

    function pendingImages(el) {
        return el ? Array.prototype.filter.call(el.querySelectorAll('img'), function (img) { return !img.complete; }) : [];
    }

    window.weltavioHasPendingImages = function (el) {
        return pendingImages(el).length > 0;
    };

    window.weltavioWaitForThreadImages = function (el) {
        return Promise.all(pendingImages(el).map(function (img) {
            return new Promise(function (resolve) {
                img.addEventListener('load', resolve, { once: true });
                img.addEventListener('error', resolve, { once: true });
            });
        })).then(function () { return true; });
    };

    // --- redaction selection --------------------------------------------------------------------
    function selectionInMessage() {
        var sel = window.getSelection();
        if (!sel || sel.rangeCount === 0 || sel.isCollapsed) { return null; }
        var range = sel.getRangeAt(0);
        var node = range.commonAncestorContainer;
        var body = (node.nodeType === 1 ? node : node.parentElement);
        body = body && body.closest('[data-redaction-message-id]');
        if (!body) { return null; }
        var before = document.createRange();
        before.selectNodeContents(body);
        before.setEnd(range.startContainer, range.startOffset);
        var text = range.toString();
        return { body: body, range: range, start: before.toString().length, text: text };
    }

    window.weltavioReadRedactionSelection = function () {
        var s = selectionInMessage();
        if (!s || s.text.length === 0) { return null; }
        return {
            messageId: s.body.getAttribute('data-redaction-message-id'),
            start: s.start,
            length: s.text.length,
            text: s.text,
            body: s.body.textContent
        };
    };

    window.weltavioClearRedactionSelection = function () {
        var sel = window.getSelection();
        if (sel) { sel.removeAllRanges(); }
    };

    var selectionWatch = null;

    window.weltavioWatchRedactionSelection = function (dotnetRef, methodName) {
        window.weltavioStopRedactionSelectionWatch();
        var handler = function () {
            var s = selectionInMessage();
            var rect = s ? s.range.getBoundingClientRect() : null;
            dotnetRef.invokeMethodAsync(methodName || 'OnSelectionChanged', {
                visible: !!s && s.text.length > 0,
                text: s ? s.text : null,
                anchorX: rect ? rect.right : 0,
                anchorY: rect ? rect.bottom : 0
            });
        };
        document.addEventListener('selectionchange', handler);
        selectionWatch = handler;
    };

    window.weltavioStopRedactionSelectionWatch = function () {
        if (selectionWatch) {
            document.removeEventListener('selectionchange', selectionWatch);
            selectionWatch = null;
        }
    };

    window.weltavioPositionRedactionChip = function (el, x, y) {
        if (!el) { return; }
        el.style.position = 'fixed';
        el.style.left = x + 'px';
        el.style.top = (y + 6) + 'px';
    };

    // --- template editor ------------------------------------------------------------------------
    function copyText(text) {
        if (!navigator.clipboard) { return Promise.resolve(false); }
        return navigator.clipboard.writeText(text).then(function () { return true; }, function () { return false; });
    }

    window.weltavioTemplateEditor = {
        copyText: copyText,
        // Inserts the token at the caret of the input/textarea and returns the field's new text.
        insertAtCaret: function (elementId, token) {
            var el = document.getElementById(elementId);
            if (!el || typeof el.value !== 'string') { return null; }
            var start = el.selectionStart == null ? el.value.length : el.selectionStart;
            var end = el.selectionEnd == null ? start : el.selectionEnd;
            el.value = el.value.slice(0, start) + token + el.value.slice(end);
            el.selectionStart = el.selectionEnd = start + token.length;
            el.focus();
            return el.value;
        }
    };

    // --- media viewer ---------------------------------------------------------------------------
    window.weltavioMediaViewer = {
        getState: function (v) {
            return v ? { currentTime: v.currentTime || 0, duration: isFinite(v.duration) ? v.duration : 0, paused: v.paused, volume: v.volume, muted: v.muted, ended: v.ended }
                     : { currentTime: 0, duration: 0, paused: true, volume: 1, muted: false, ended: false };
        },
        pauseThreadMedia: function () {
            document.querySelectorAll('.message-thread video, .message-thread audio').forEach(function (m) { m.pause(); });
        },
        focus: function (el) { if (el) { el.focus(); } },
        play: function (v) { if (v) { return v.play().catch(function () { }); } },
        pause: function (v) { if (v) { v.pause(); } },
        togglePlay: function (v) {
            if (!v) { return false; }
            if (v.paused) { v.play().catch(function () { }); return true; }
            v.pause();
            return false;
        },
        toggleMute: function (v) { if (!v) { return false; } v.muted = !v.muted; return v.muted; },
        setCurrentTime: function (v, t) { if (v) { v.currentTime = Math.max(0, t); } },
        setVolume: function (v, volume) { if (!v) { return 0; } v.volume = Math.min(1, Math.max(0, volume)); return v.volume; },
        seekBy: function (v, seconds) { if (v) { v.currentTime = Math.max(0, v.currentTime + seconds); } },
        adjustVolume: function (v, delta) { if (!v) { return 0; } v.volume = Math.min(1, Math.max(0, v.volume + delta)); return v.volume; },
        seekToFraction: function (v, fraction) {
            if (v && isFinite(v.duration)) { v.currentTime = v.duration * Math.min(1, Math.max(0, fraction)); }
        },
        // Caps a link-preview image at the given height, keeping its aspect ratio.
        sizeLinkPreview: function (img, maxHeightPx) {
            if (!img) { return; }
            var apply = function () {
                if (img.naturalHeight > maxHeightPx) {
                    img.style.height = maxHeightPx + 'px';
                    img.style.width = 'auto';
                }
            };
            if (img.complete) { apply(); } else { img.addEventListener('load', apply, { once: true }); }
        }
    };
})();
