/*
 * Profiling helpers: CSV gathers rows as column-to-value dictionaries and renders them as
 * comma-separated text, while Measurement keeps a running count, sum, minimum and maximum that can
 * be copied or merged across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimMod.Profiling;

public class CSV
{
    private List<string> header = [];
    private List<Dictionary<string, string>> rows = [];

    public CSV() { }

    public void addRow(Dictionary<string,string> row)
    {
        rows.Add(row);
        // Columns join the header in first-seen order, so rows added earlier print blanks for
        // columns introduced later.
        foreach (string column in row.Keys)
        {
            if (!header.Contains(column))
            {
                header.Add(column);
            }
        }
    }

    public void addBlankRow()
    {
        rows.Add(new Dictionary<string,string>());
    }

    public override string ToString()
    {
        string ret = "";
        // Every cell, the last included, is followed by a comma, so each line ends with one.
        foreach (string column in header)
        {
            ret += column + ",";
        }

        ret += "\n";

        foreach (Dictionary<string,string> row in rows)
        {
            foreach (string column in header)
            {
                ret += row.GetValueOrDefault(column,"") + ",";
            }

            ret += "\n";
        }

        return ret;
    }
}

public class Measurement
{
    public Measurement() {}

    public Measurement(Measurement other)
    {
        count = other.count;
        total = other.total;
        max = other.max;
        min = other.min;
    }

    private int count;
    private double total;
    /// <summary>
    /// These start values are replaced by the first addMeasurement, e.g. adding 3 gives min = max =
    /// 3.
    /// </summary>
    private double max = Double.MinValue;
    private double min = Double.MaxValue;

    public void addMeasurement(double value)
    {
        total += value;
        max = Math.Max(max, value);
        min = Math.Min(min, value);
        count += 1;
    }

    public double Avg()
    {
        // With count 0 this is 0.0/0, which yields NaN.
        return total / count;
    }

    public double Max()
    {
        return max;
    }

    public double Min()
    {
        return min;
    }

    public void Merge(Measurement? other)
    {
        if (other == null)
        {
            return;
        }

        // Merging an empty Measurement leaves min and max unchanged, since its start values lose
        // both comparisons.
        count += other.count;
        total += other.total;
        max = Math.Max(max, other.max);
        min = Math.Min(min, other.min);
    }
}

internal class RestorationRuneBenchmark : MonoBehaviour
{
}
