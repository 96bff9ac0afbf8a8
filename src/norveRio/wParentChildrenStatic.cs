using System.Collections.Generic;
using System.Linq;

namespace norveRio;

/// <summary>
/// Links a flat list into trees through wParentChildren.isParent.
/// </summary>
public static class wParentChildrenStatic
{
    /// <summary>
    /// Clears and relinks every item (x gets parent y when x.isParent(y)), then returns the items
    /// depth first, roots first, each with its depth set; with sortSiblings, siblings and roots
    /// follow Comparer&lt;T&gt;.Default. An item in a parent cycle is treated as a root.
    /// </summary>
    public static List<T> calc<T>(IEnumerable<T> items, bool sortSiblings) where T : wParentChildren
    {
        List<T> list = items.ToList();
        foreach (var i in list)
        {
            i.clearChildren();
            i.setParent(null);
        }
        foreach (var child in list)
        {
            foreach (var parent in list)
            {
                if (!ReferenceEquals(child, parent) && child.isParent(parent) && !isAncestor(child, parent))
                {
                    child.setParent(parent);
                    parent.addChild(child);
                    break;
                }
            }
        }

        List<T> result = new(list.Count);
        void add(IEnumerable<T> siblings, int depth)
        {
            foreach (var i in sortSiblings ? siblings.OrderBy(j => j, Comparer<T>.Default) : siblings)
            {
                i.setDepth(depth);
                result.Add(i);
                add(i.getChildren().OfType<T>(), depth + 1);
            }
        }
        add(list.Where(i => i.getParent() == null), 0);
        return result;
    }

    static bool isAncestor(wParentChildren item, wParentChildren other)
    {
        for (var i = other.getParent(); i != null; i = i.getParent())
            if (ReferenceEquals(i, item))
                return true;
        return false;
    }
}
