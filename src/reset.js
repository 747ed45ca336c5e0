// resetAECFfilter(id): empties the search boxes and drop-downs of the web part with that id
// (their client ids hold "AECF" + id), then posts the form back.
function resetAECFfilter(id) {
    var form = document.forms[0];
    for (var i = 0; i < form.elements.length; i++) {
        var el = form.elements[i];
        if (el.id && el.id.indexOf('AECF' + id) >= 0) {
            if (el.tagName == 'SELECT') el.selectedIndex = 0;
            else if (el.type == 'text') el.value = '';
        }
    }
    form.submit();
}
