using System;
using System.Collections;
using GarroZo.Logging;

/// <summary>
/// Set of distinct ints kept in ascending order. BinarySearch and Intersection both rely on that
/// order.
/// </summary>
public class SetInt : IEnumerable
{
    private readonly ArrayList list = new ArrayList();

    public SetInt()
    {
    }

    public SetInt(int[] TheValues)
    {
        AddMembers(TheValues);
    }

    /* Make a copy ctor so that threads will not cross */
    public SetInt(SetInt TheSet)
    {
        AddMembers(TheSet);
    }

    public IEnumerator GetEnumerator()
    {
        // Walks a copy taken under the lock, so other threads may change the set meanwhile.
        return Values.GetEnumerator();
    }

    public void AddMember(int Value)
    {
        lock (list)
        {
            // BinarySearch needs a sorted list, which the Sort after every Add keeps true. A value
            // already present is ignored.
            if (list.BinarySearch(Value) < 0)
            {
                list.Add(Value);
                list.Sort();
            }
        }
    }

    public void AddMembers(int[] TheValues)
    {
        foreach (int value in TheValues)
            AddMember(value);
    }

    public void AddMembers(SetInt TheSet)
    {
        // Each read takes the source's lock separately, so the copy is not one atomic snapshot if
        // the source changes meanwhile.
        for (int i = 0; i < TheSet.Count; ++i)
            AddMember(TheSet[i]);
    }

    public void RemoveMember(int TheValue)
    {
        int index;
        lock (list)
        {
            index = list.BinarySearch(TheValue);
            if (index >= 0)
                list.RemoveAt(index);
        }
    }

    public bool IsMember(int TheValue)
    {
        bool result;
        lock (list)
        {
            result = list.BinarySearch(TheValue) >= 0;
        }
        return result;
    }

    public int Count
    {
        get
        {
            int count;
            lock (list)
            {
                count = list.Count;
            }
            return count;
        }
    }

    public int this[int index]
    {
        get
        {
            int result;
            lock (list)
            {
                // An index at or past the end returns int.MinValue instead of throwing. A negative
                // index still throws from ArrayList.
                if (index < list.Count)
                    result = (int) (list[index]);
                else
                    result = int.MinValue;
            }
            return result;
        }
        set
        {
            lock (list)
            {
                // The member at index is replaced by value, which takes its own place in the
                // order and is dropped if already present.
                if (index < list.Count)
                {
                    list.RemoveAt(index);
                    AddMember(value);
                }
            }
        }
    }

    public SetInt Union(SetInt TheSet)
    {
        var SetUnion = new SetInt(this);
        SetUnion.AddMembers(TheSet);
        return SetUnion;
    }

    public SetInt Intersection(SetInt TheSet)
    {
        var SetIntersection = new SetInt();
        int i1 = 0,
            i2 = 0;
        /* Store the smaller set in min and larger set in max */
        SetInt Smaller = Count <= TheSet.Count ? this : TheSet;
        SetInt Larger = Count <= TheSet.Count ? TheSet : this;
        // Merge walk over two ascending lists that advances whichever side holds the smaller
        // value. For example, {1,3,5} and {3,4,5} give {3,5}.
        while (i1 < Smaller.Count && i2 < Larger.Count)
        {
            /* On a match, add the element to the intersection & move ahead.
            Elements that are in one but not the other are not added to
            the intersection set */
            if (Smaller[i1] == Larger[i2])
            {
                SetIntersection.AddMember(Smaller[i1]);
                ++i1;
                ++i2;
                continue;
            }
            if (Smaller[i1] < Larger[i2])
            {
                ++i1;
                continue;
            }
            ++i2;
            continue;
        }
        return SetIntersection;
    }

    public void PrintToConsole()
    {
        /* print the values of the set */
        for (int i = 0; i < Count; ++i)
        {
            Logger.Log(LogLevel.Low, "{0}", this[i]);
            if (i != Count - 1)
                Logger.Log(LogLevel.Low, ", ");
        }
        Logger.Log(LogLevel.Low, "");
    }

    public int[] Values
    {
        get
        {
            int[] result;
            lock (list)
            {
                // Copies under the lock, so callers can use the array while other threads change
                // the set.
                result = (int[])list.ToArray(typeof (int));
            }
            return result;
        }
    }
}
