/* QUALARA HybridSearch: facet fix for the search page. A facet checkbox names its URL parameter in
   data-facet-param ("attr{attributeId}", "vari{attributeId}", "c", "m" ...) and its option id in value;
   a change puts the checked values of that parameter comma-separated into the URL, as HybridSearchQueryFactory
   reads them, drops the page index and loads the search anew. */
(function () {
    document.addEventListener('change', function (e) {
        var input = e.target;
        if (!input.matches || !input.matches('input[data-facet-param]')) return;
        var param = input.getAttribute('data-facet-param');
        var values = Array.prototype.map.call(
            document.querySelectorAll('input[data-facet-param="' + param + '"]:checked'),
            function (x) { return x.value; });
        var url = new URL(window.location.href);
        if (values.length) url.searchParams.set(param, values.join(','));
        else url.searchParams.delete(param);
        url.searchParams.delete('i');
        window.location.href = url.toString();
    });
})();
