/*
 * Collects the screen areas reported as changed between grabs and hands them over in one batch.
 * Add appends rectangles and folds the list into its bounding rectangle once it passes MaxAreas.
 * AddAll, or a null list, switches to a whole-screen repaint that ignores later rectangles. Until
 * TakeInto is first called the state stays whole-screen, so every Add before that is dropped.
 */
using System.Collections.Generic;
using System.Drawing;

namespace QuaraTra.Host;
// Dirty regions accumulated between grabs.
internal sealed class PendingChanges
{
    // Why start out Any: a viewer that joins is shown a whole screen, not whatever changed after it joined.
    private readonly List<Rectangle> _areas = [];
    private bool _all = true;

    // "Changed since the last grab": nothing changed -> nothing to say (dirty-region shipping); a change
    // report that could not say where, and a first grab, still mean send the whole screen.
    public bool Any => _all || _areas.Count > 0;

    // A busy desktop reports one small rectangle per window repaint. Once the list has grown past this,
    // diffing it rectangle by rectangle is slower than taking its bounds whole. Folding it in place keeps the
    // work proportional to the desktop, not to the backlog.
    internal const int MaxAreas = 64;

    public void Add(IReadOnlyList<Rectangle>? areas)
    {
        if (_all) return;                   // already a full repaint; remembering more changes nothing
        if (areas == null) { AddAll(); return; }
        _areas.AddRange(areas);
        if (_areas.Count <= MaxAreas) return;
        // The union covers everything the individual rectangles did, only over-reporting where they were far
        // apart — redundant rather than wrong, and cheaper than carrying a list nobody can keep up with.
        var all = _areas[0];
        // Seeding with the first element and folding over all of them gives the bounding box: 65
        // rectangles collapse to one, and later Adds grow the list from that one again.
        foreach (var r in _areas) all = Rectangle.Union(all, r);
        _areas.Clear();
        _areas.Add(all);
    }

    public void AddAll() { _all = true; _areas.Clear(); }

    // Hands over what has accumulated and starts empty; false means the whole screen is to be sent.
    public bool TakeInto(List<Rectangle> into)
    {
        into.Clear();
        // The local `partial` is the inverse of _all: true means only the listed areas are due. True
        // with an empty list means nothing changed.
        var partial = !_all;
        if (partial) into.AddRange(_areas);
        _all = false;
        _areas.Clear();
        return partial;
    }
}
