// Drag-to-resize divider for ListDetailLayout: sets --ld-list-width on the root, clamped to the
// given pixel bounds, remembers it under storageKey; double-click resets to the default width.
window.gfSplitter = {
    init(root, storageKey, minList, maxList, minDetail) {
        const divider = root && root.querySelector('.ld-divider');
        if (!divider || divider.dataset.wired) return;
        divider.dataset.wired = '1';
        const initial = root.style.getPropertyValue('--ld-list-width');
        const clamp = w => Math.max(minList, Math.min(maxList, root.clientWidth - minDetail, w));
        const apply = w => root.style.setProperty('--ld-list-width', w + 'px');
        const saved = parseInt(localStorage.getItem(storageKey), 10);
        if (!isNaN(saved)) apply(clamp(saved));

        divider.addEventListener('pointerdown', e => {
            e.preventDefault();
            divider.setPointerCapture(e.pointerId);
            const left = root.getBoundingClientRect().left;
            const move = ev => apply(clamp(ev.clientX - left));
            const up = ev => {
                divider.removeEventListener('pointermove', move);
                divider.removeEventListener('pointerup', up);
                localStorage.setItem(storageKey, String(Math.round(clamp(ev.clientX - left))));
            };
            divider.addEventListener('pointermove', move);
            divider.addEventListener('pointerup', up);
        });
        divider.addEventListener('dblclick', () => {
            localStorage.removeItem(storageKey);
            root.style.setProperty('--ld-list-width', initial);
        });
    }
};
