/* QUALARA HybridSearch: facet fix for the search page. The shop lists a group's facets (div.facet-group[data-key])
   as items with their value (li.facet[data-value]) but links them nowhere; a click puts the value into the URL
   parameter the query factories read: categoryid -> c, manufacturerid -> m (one value), attrid{id} -> attr{id},
   variantid{id} -> vari{id} (values comma-separated, a second click takes one out), drops the page index and loads
   the search anew. */
(function () {
    function param(key) {
        if (key === 'categoryid') return 'c';
        if (key === 'manufacturerid') return 'm';
        var m = /^(attrid|variantid)(\d+)$/.exec(key || '');
        return m ? (m[1] === 'attrid' ? 'attr' : 'vari') + m[2] : null;
    }

    document.addEventListener('click', function (e) {
        var facet = e.target.closest ? e.target.closest('.facet-group[data-key] .facet[data-value]') : null;
        var name = facet ? param(facet.closest('.facet-group').getAttribute('data-key')) : null;
        if (!name) return;
        var value = facet.getAttribute('data-value');
        var url = new URL(window.location.href);
        var values = (url.searchParams.get(name) || '').split(',').filter(Boolean);
        var at = values.indexOf(value);
        if (at >= 0) values.splice(at, 1);
        else if (name === 'c' || name === 'm') values = [value];
        else values.push(value);
        if (values.length) url.searchParams.set(name, values.join(','));
        else url.searchParams.delete(name);
        url.searchParams.delete('i');
        window.location.href = url.toString();
    });
})();
