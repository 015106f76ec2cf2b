/*
 * Holds the Python text of a LibreOffice UNO script that turns chosen worksheets of a spreadsheet
 * into one PDF. The script starts a headless office process with its own profile and a randomly
 * named pipe, retries the connection for up to 90 seconds, then loads the file hidden. It shows
 * the selected sheets, hides the rest, and applies orientation, margins and scaling to their page
 * styles before exporting with calc_pdf_Export. Its finally block closes the document, terminates
 * the office, and gives the process 10 seconds to exit before killing it.
 */
namespace Belsarel.Rentalor.Office;

/// <summary>
/// The arguments are read from sys.argv[1] to sys.argv[8] in the listed order. Sheets is a
/// comma-separated list of zero-based indices, and an empty or out-of-range selection fails.
/// Landscape and fit count as true only when exactly "1". Page sizes and the margin are in
/// hundredths of a millimetre, so portrait is 21000 by 29700 (A4) and a margin of 1000 means 10 mm.
/// With fit, each sheet is scaled to one page wide and any number of pages tall; otherwise it
/// prints at 100 %.
/// </summary>
internal static class ExcelLibreOfficeScript
{
    // Arguments: office, profile, source, output, sheets, landscape, margin, fit.
    // Selected sheets are made visible and all others hidden, so only the selected sheets are exported.
    internal const string Source = """
import random, subprocess, sys, time
import uno
from com.sun.star.beans import PropertyValue
from com.sun.star.connection import NoConnectException

def prop(name, value):
    item = PropertyValue(); item.Name = name; item.Value = value; return item

soffice, profile, source, output, selected_text, landscape_text, margin_text, fit_text = sys.argv[1:9]
selected = {int(value) for value in selected_text.split(',') if value}
pipe = 'belsarel' + str(random.randrange(10**15))
process = subprocess.Popen([soffice, '-env:UserInstallation=' + uno.systemPathToFileUrl(profile), '--headless', '--norestore', '--nodefault', '--nofirststartwizard', '--accept=pipe,name=' + pipe + ';urp;'], creationflags=0x08000000)
document = None
desktop = None
try:
    local = uno.getComponentContext()
    resolver = local.ServiceManager.createInstanceWithContext('com.sun.star.bridge.UnoUrlResolver', local)
    remote = None
    connection_deadline = time.monotonic() + 90
    while time.monotonic() < connection_deadline:
        try:
            remote = resolver.resolve('uno:pipe,name=' + pipe + ';urp;StarOffice.ComponentContext'); break
        except NoConnectException:
            time.sleep(min(1, max(0, connection_deadline - time.monotonic())))
    if remote is None:
        raise RuntimeError('LibreOffice connection failed')
    desktop = remote.ServiceManager.createInstanceWithContext('com.sun.star.frame.Desktop', remote)
    document = desktop.loadComponentFromURL(uno.systemPathToFileUrl(source), '_blank', 0, (prop('Hidden', True), prop('ReadOnly', False), prop('MacroExecutionMode', 0), prop('UpdateDocMode', 0)))
    if document is None or not document.supportsService('com.sun.star.sheet.SpreadsheetDocument'):
        raise RuntimeError('Spreadsheet load failed')
    names = document.Sheets.ElementNames
    if not selected or max(selected) >= len(names):
        raise RuntimeError('Invalid sheet selection')
    landscape = landscape_text == '1'
    margin = int(margin_text)
    fit = fit_text == '1'
    page_styles = document.StyleFamilies.getByName('PageStyles')
    # Calc keeps its last visible sheet shown, so the selected sheets are shown before the others are hidden.
    for index in selected: document.Sheets.getByName(names[index]).IsVisible = True
    for index, name in enumerate(names):
        sheet = document.Sheets.getByName(name)
        sheet.IsVisible = index in selected
        if index not in selected:
            continue
        style = page_styles.getByName(sheet.PageStyle)
        style.IsLandscape = landscape
        style.Width = 29700 if landscape else 21000
        style.Height = 21000 if landscape else 29700
        style.LeftMargin = margin; style.RightMargin = margin; style.TopMargin = margin; style.BottomMargin = margin
        style.ScaleToPagesX = 1 if fit else 0
        style.ScaleToPagesY = 0
        if not fit:
            style.PageScale = 100
    document.storeToURL(uno.systemPathToFileUrl(output), (prop('FilterName', 'calc_pdf_Export'), prop('Overwrite', True)))
    document.close(True); document = None
    desktop.terminate(); desktop = None
finally:
    if document is not None:
        try: document.close(True)
        except: pass
    if desktop is not None:
        try: desktop.terminate()
        except: pass
    try: process.wait(timeout=10)
    except: process.kill()
""";
}
