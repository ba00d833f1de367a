using System.Collections.ObjectModel;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// Brings a row collection in line with a list of items, matched by reference: rows whose item is
/// no longer wanted go, the others move into the wanted order, and missing ones are inserted.
/// </summary>
public static class RowSync
{
    public static void Sync<TRow, TItem>(
        ObservableCollection<TRow> rows,
        System.Collections.Generic.IList<TItem> want,
        Func<TRow, TItem> itemOf,
        Func<TItem, TRow> make) where TItem : class
    {
        // Reference equality, so two distinct items that compare equal still keep separate rows.
        var keep = new HashSet<object>(want, ReferenceEqualityComparer.Instance);

        // Walks backwards so removals don't shift the indexes still to be visited.
        for (var i = rows.Count - 1; i >= 0; i--)
            if (!keep.Contains(itemOf(rows[i]))) rows.RemoveAt(i);

        // Positional so the order matches without disturbing the rows that are already right.
        for (var wantedAt = 0; wantedAt < want.Count; wantedAt++)
        {
            // After the removal pass every remaining row's item is wanted, so a match here means
            // this slot is already right.
            if (wantedAt < rows.Count && ReferenceEquals(itemOf(rows[wantedAt]), want[wantedAt])) continue;

            var existingAt = -1;
            // Searches only past the current slot, because everything before it has already been
            // placed.
            for (var i = wantedAt + 1; i < rows.Count; i++)
                if (ReferenceEquals(itemOf(rows[i]), want[wantedAt])) { existingAt = i; break; }

            // Moving keeps the existing row object and its state; a new row is made only when none
            // holds the item.
            if (existingAt >= 0) rows.Move(existingAt, wantedAt);
            else rows.Insert(wantedAt, make(want[wantedAt]));
        }
    }
}
