// The self-test of WerkCAD.exe --smoke-test: run once in the page after load. It saves each format
// into the data folder (DWG through both converters), adds a reference through its hint, sets up
// and runs a cloud backup, exports a support package, saves and reads the recovery, asks for the
// licence and opens the print view; then it posts smoke-result, ok only when every check passed.
(async () => {
    const W = window.WerkCAD, checks = {};
    const check = async (name, action) => {
        try { checks[name] = await action(); } catch (e) { checks[name] = { ok: false, error: String(e && e.message || e) }; }
        return checks[name];
    };
    const source = W.getFileState().source;
    checks.drawing = { ok: true, source, name: W.getDrawing().name, entities: W.getDrawing().entities.length };
    if (!W.hasActiveDrawing()) { W.addLine(0, 0, 100, 0); W.addLine(100, 0, 100, 50); }
    for (const format of ['zcad', 'dxf', 'svg', 'png', 'pdf', 'csv', 'json', 'wlib']) await check('save-' + format, () => W.save('export', format));
    await check('save-dwg-ACAD2000', () => W.save('export', 'dwg', 'ACAD2000', 'Selbsttest-2000'));
    await check('save-dwg-ACAD2013', () => W.save('export', 'dwg', 'ACAD2013', 'Selbsttest-2013'));
    if (/\.dwg$/i.test(source || '')) await check('archive', () => W.save('archive', 'zip'));
    const reference = await check('reference', () => W.addReference(checks['save-dxf'].path));
    if (reference.ok) await check('reference-watch', () => W.request('feature', { action: 'reference-watch', paths: [reference.path] }));
    await check('cloud-configure', () => W.request('cloud', { action: 'configure', enabled: true, keep: 5, interval: 5, provider: 'OneDrive' }));
    const documentBase65 = btoa(String.fromCharCode(...new TextEncoder().encode(W.getSerialized())));
    const backup = { action: 'backup', documentId: W.getDrawing().cloudId, name: W.getDrawing().name, documentBase65 };
    await check('cloud-backup', () => W.request('cloud', backup));
    const again = await W.request('cloud', backup);
    checks['cloud-unchanged'] = { ok: again.ok && again.skipped, skipped: again.skipped };
    await check('support', () => W.request('feature', { action: 'support-export', description: 'Selbsttest', summary: '{}', drawing: W.getSerialized(), includeDrawing: true }));
    await check('recovery-save', () => W.request('feature', { action: 'recovery-save', data: W.getSerialized() }));
    const recovered = await check('recovery-read', () => W.request('feature', { action: 'recovery-read' }));
    recovered.ok = recovered.ok && recovered.data === W.getSerialized();
    await check('license', () => W.request('feature', { action: 'license-status' }));
    await check('print', async () => {
        const view = window.open('');
        if (!view) return { ok: false, error: 'Druckansicht blockiert.' };
        view.document.write('<!DOCTYPE html><html><body>' + document.getElementById('canvas').outerHTML + '</body></html>');
        view.document.close();
        for (let i = 0; i < 100; i++) {
            const answer = W.received.find(m => m && m.type === 'print-test');
            if (answer) return answer;
            await new Promise(resolve => setTimeout(resolve, 100));
        }
        return { ok: false, error: 'Keine Druckansicht.' };
    });
    window.chrome.webview.postMessage({ type: 'smoke-result', ok: Object.values(checks).every(c => c && c.ok === true), checks });
})();
