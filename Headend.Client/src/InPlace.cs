using System.Collections;
using System.Reflection;

namespace Headend.Client;

/// <summary>
/// Copies one object's state into another in place, down through lists of child objects.
/// Existing objects are brought up to date rather than replaced, so anything that holds a
/// reference to them keeps pointing at the right thing.
/// </summary>
public static class InPlace
{
    public static void Copy(object target, object source, string? skip = null)
    {
        // Properties are read off the target's runtime type, so the source must have every one of
        // them as well, or reading from it throws.
        var type = target.GetType();
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped because they can't be read without arguments.
            if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
            // The skipped name applies only at this level; nested calls pass no skip.
            if (p.Name == skip) continue;

            var sv = p.GetValue(source);

            if (IsList(p.PropertyType, out var itemType))
            {
                var tv = p.GetValue(target) as IList;
                if (tv != null && sv is IList sl)
                {
                    // Replace members in place by identity, so a child already in use
                    // keeps its identity when a newer copy of it arrives.
                    var idp = itemType.GetProperty("Id");
                    // Only class items with a Guid Id can be matched. Anything else falls through
                    // to the list rules below.
                    if (itemType.IsClass && idp?.PropertyType == typeof(Guid))
                    {
                        var existing = new Dictionary<Guid, object>();
                        foreach (var o in tv)
                            if (o != null) existing.TryAdd((Guid)idp.GetValue(o)!, o);

                        // The source order wins. Targets whose Id no longer appears are left out,
                        // and nulls are carried over as null.
                        var rebuilt = new List<object?>();
                        foreach (var o in sl)
                        {
                            if (o != null && existing.TryGetValue((Guid)idp.GetValue(o)!, out var have))
                            {
                                Copy(have, o);   // bring the same object up to date
                                rebuilt.Add(have);
                            }
                            else
                            {
                                rebuilt.Add(o);   // newly arrived — a fresh object is what it should be
                            }
                        }

                        // Cleared and refilled rather than reassigned, so anyone holding this list
                        // instance sees the new contents.
                        tv.Clear();
                        foreach (var o in rebuilt) tv.Add(o);
                        continue;
                    }

                    // A list without a setter is refilled in place.
                    if (!p.CanWrite)
                    {
                        tv.Clear();
                        foreach (var element in sl) tv.Add(element);
                        continue;
                    }
                }
            }

            // Scalars, strings, enums, and anything without children: just take the value.
            if (p.CanWrite && p.SetMethod!.IsPublic) p.SetValue(target, sv);
        }
    }

    private static bool IsList(Type t, out Type itemType)
    {
        itemType = typeof(object);
        // Only a concrete List<T> counts; arrays, IList<T> and other collections are copied as
        // plain values.
        if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>)) return false;
        itemType = t.GetGenericArguments()[0];
        return true;
    }
}
