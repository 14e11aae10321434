// Stand-in for the author's core library (RuneheimCore, a separate plug-in not in this repository): the registry of
// settings pages that its in-game settings screen shows. Rows read and write what they were built from; Pages lists
// the pages as that screen orders them, with each page's Rows and a row's Shown and Value (no screen is drawn here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneheimCore
{
    /// <summary>Settings pages by id; a page is a list of rows.</summary>
    public static class RhSettings
    {
        /// <summary>What a row is. Toggle, Check, Bool and Switch are on/off rows; Choice and Select pick one option.</summary>
        public enum Kind { Info, Section, Heading, Toggle, Check, Bool, Switch, Choice, Select, Slider, Field, Button, Custom }

        static readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();

        /// <summary>Every page, by group, then order, then title, as the settings screen lists them.</summary>
        public static IEnumerable<Page> Pages => pages.Values.OrderBy(p => p.Group).ThenBy(p => p.Order).ThenBy(p => p.Title).ToList();

        /// <summary>A new, empty page; it replaces the page with the same id, so a rebuilt page starts over.</summary>
        public static Page AddPage(string id, string title, string group, int order)
        {
            var page = new Page(id, title, group, order);
            pages[id] = page;
            return page;
        }

        public static void RemovePage(string id) => pages.Remove(id);

        public class Page
        {
            public readonly string Id, Title, Group;
            public readonly int Order;
            public readonly List<Row> Rows = new List<Row>();

            internal Page(string id, string title, string group, int order) { Id = id; Title = title; Group = group; Order = order; }

            public Row Add(Row row) { Rows.Add(row); return row; }

            public Row Info(string text) => Add(new Row { Kind = Kind.Info, Title = text });
            public Row Info(Func<string> text) => Add(new Row { Kind = Kind.Info, Title = "", DynamicTitle = text });
            public Row Section(string title) => Add(new Row { Kind = Kind.Section, Title = title });
            public Row Heading(string title) => Add(new Row { Kind = Kind.Heading, Title = title });

            public Row Toggle(ConfigEntry<bool> e, string title, string desc, Func<bool> active = null, bool indent = false) => Add(new Row
            {
                Kind = Kind.Toggle, Title = title, Desc = desc, Active = active, Indent = indent,
                Get = () => e.Value, Set = v => e.Value = v,
                IsDefault = () => e.Value == (bool)e.DefaultValue, Reset = () => e.Value = (bool)e.DefaultValue
            });

            /// <summary>One option per value of the enum, in value order, named by name (else the value's own name) and explained by tip.</summary>
            public Row Choice<T>(ConfigEntry<T> e, string title, string desc, Func<T, string> name, Func<T, string> tip = null, Func<bool> active = null)
                where T : struct, Enum
            {
                // Distinct: an enum with two names for one value lists it once.
                T[] values = Enum.GetValues(typeof(T)).Cast<T>().Distinct().ToArray();
                return Add(new Row
                {
                    Kind = Kind.Choice, Title = title, Desc = desc, Active = active,
                    Options = values.Select(name ?? (v => v.ToString())).ToArray(), OptionTips = tip == null ? null : values.Select(tip).ToArray(),
                    ChoiceValues = values.Cast<object>().ToArray(),
                    GetI = () => Array.IndexOf(values, e.Value), SetI = i => e.Value = values[i],
                    IsDefault = () => e.Value.Equals(e.DefaultValue), Reset = () => e.Value = (T)e.DefaultValue
                });
            }

            public Row Slider(ConfigEntry<float> e, string title, string desc, float min, float max, Func<float, string> fmt = null,
                Func<bool> active = null, bool indent = false, bool whole = false) => Add(new Row
            {
                Kind = Kind.Slider, Title = title, Desc = desc, Min = min, Max = max, Fmt = fmt, Active = active, Indent = indent, Whole = whole,
                GetF = () => e.Value, SetF = v => e.Value = whole ? (float)Math.Round(v) : v,
                IsDefault = () => e.Value == (float)e.DefaultValue, Reset = () => e.Value = (float)e.DefaultValue
            });

            public Row Slider(ConfigEntry<int> e, string title, string desc, float min, float max, Func<float, string> fmt = null,
                Func<bool> active = null, bool indent = false) => Add(new Row
            {
                Kind = Kind.Slider, Title = title, Desc = desc, Min = min, Max = max, Fmt = fmt, Active = active, Indent = indent, Whole = true,
                GetF = () => e.Value, SetF = v => e.Value = (int)Math.Round(v),
                IsDefault = () => e.Value == (int)e.DefaultValue, Reset = () => e.Value = (int)e.DefaultValue
            });

            /// <summary>A text field; a longer text is cut to maxLength (0: no limit).</summary>
            public Row Field(ConfigEntry<string> e, string title, string desc, Func<bool> active = null, bool indent = false, int maxLength = 0) => Add(new Row
            {
                Kind = Kind.Field, Title = title, Desc = desc, Active = active, Indent = indent,
                GetS = () => e.Value, SetS = v => e.Value = maxLength > 0 && v != null && v.Length > maxLength ? v.Substring(0, maxLength) : v,
                IsDefault = () => e.Value == (string)e.DefaultValue, Reset = () => e.Value = (string)e.DefaultValue
            });

            public Row Button(string title, string desc, string label, Action click) =>
                Add(new Row { Kind = Kind.Button, Title = title, Desc = desc, Label = label, Click = click });

            /// <summary>A row the caller draws itself: build fills the box at the given width and returns the height it took.</summary>
            public Row Custom(string title, Func<RectTransform, float, float> build) => Add(new Row { Kind = Kind.Custom, Title = title, Build = build });
        }

        /// <summary>One row; which of the Get/Set pairs it uses follows its Kind.</summary>
        public class Row
        {
            public Kind Kind;
            public string Title, Desc;
            public Func<bool> Get; public Action<bool> Set;
            public Func<float> GetF; public Action<float> SetF;
            public Func<int> GetI; public Action<int> SetI;
            public Func<string> GetS; public Action<string> SetS;
            public float Min, Max;
            public bool Whole, Indent, Server;
            public string[] Options, OptionTips;
            public object[] ChoiceValues;
            public Func<float, string> Fmt;
            public Func<bool> Active, IsDefault;
            public Func<string> DynamicTitle;
            public Action Reset, Click;
            public string Label;
            public Func<RectTransform, float, float> Build;

            /// <summary>The title as the screen shows it now.</summary>
            public string Shown => DynamicTitle != null ? DynamicTitle() : Title;

            /// <summary>Whether the row takes changes now: active, and a server row only for an admin.</summary>
            public bool Editable => (Active == null || Active()) && (!Server || RhServer.IsAdmin);

            /// <summary>The current value as the screen shows it; null for a row without a value.</summary>
            public string Value()
            {
                switch (Kind)
                {
                    case Kind.Toggle: case Kind.Check: case Kind.Bool: case Kind.Switch:
                        return Get() ? "On" : "Off";
                    case Kind.Choice: case Kind.Select:
                        int i = GetI();
                        return Options != null && i >= 0 && i < Options.Length ? Options[i] : i.ToString(CultureInfo.InvariantCulture);
                    case Kind.Slider:
                        float f = GetF();
                        return Fmt != null ? Fmt(f) : f.ToString(Whole ? "0" : "0.##", CultureInfo.InvariantCulture);
                    case Kind.Field:
                        return GetS();
                    case Kind.Button:
                        return Label;
                    default:
                        return null;
                }
            }
        }
    }
}
