/*
 * Console commands that show or change a rune balance through one shared Run, with each subclass
 * binding the four abstract members to SoulsData. Run needs a console, a local player, a
 * successful SoulsData.Ensure and cheats enabled, then dispatches give, take or set and prints the
 * new balance.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /* Development commands to inspect and adjust Runes and Craft Runes,
       usable once devcommands are enabled on this client. */
    public abstract class RuneCommandBase : ConsoleCommand
    {
        protected abstract string What { get; }
        protected abstract long Have();
        protected abstract void Add(long n);
        protected abstract bool Spend(long n);

        /// <summary>
        /// Marked as a cheat as well as checked in Run.
        /// </summary>
        public override bool IsCheat => true;

        public override string Help =>
            What + " (devcommands): give <n>, take <n>, set <n>; no arguments shows what you have";

        public override void Run(string[] args)
        {
            var console = Console.instance;
            if (console == null || Player.m_localPlayer == null || !SoulsData.Ensure()) return;
            if (!console.IsCheatsEnabled())
            {
                console.Print("Enable devcommands first.");
                return;
            }
            if (args.Length == 0)
            {
                console.Print($"{What}: {Have():N0}");
                return;
            }
            var op = args[0].ToLowerInvariant();
            // Commas are removed before parsing, so "1,000" reads as 1000; a missing, unparsable
            // or negative amount prints usage.
            if (args.Length < 2 || !long.TryParse(args[1].Replace(",", ""), out var amount) || amount < 0)
            {
                console.Print("Usage: " + Name + " give|take|set <amount>");
                return;
            }
            switch (op)
            {
                case "give": Add(amount); break;
                // Taking more than is held spends the whole balance: take 500 with 300 held spends
                // 300.
                case "take": Spend(Math.Min(amount, Have())); break;
                // Set moves by the difference: with 300 held, set 1000 adds 700 and set 100 spends
                // 200; equal leaves it alone.
                case "set":
                    long cur = Have();
                    if (amount > cur) Add(amount - cur);
                    else if (amount < cur) Spend(cur - amount);
                    break;
                default:
                    console.Print("Usage: " + Name + " give|take|set <amount>");
                    // Returns before the final print, so an unknown operation shows only usage.
                    return;
            }
            console.Print($"{What}: {Have():N0}");
        }
    }

    /// <summary>
    /// Binds the commands to the Runes balance.
    /// </summary>
    public class RunesCommand : RuneCommandBase
    {
        public override string Name => "rs_runes";
        protected override string What => "Runes";
        protected override long Have() => SoulsData.Runes;
        protected override void Add(long n) => SoulsData.AddRunes(n);
        protected override bool Spend(long n) => SoulsData.SpendRunes(n);
    }

    /// <summary>
    /// Binds the commands to the Craft Runes balance.
    /// </summary>
    public class CraftRunesCommand : RuneCommandBase
    {
        public override string Name => "rs_craftrunes";
        protected override string What => "Craft runes";
        protected override long Have() => SoulsData.CraftRunes;
        protected override void Add(long n) => SoulsData.AddCraftRunes(n);
        protected override bool Spend(long n) => SoulsData.SpendCraftRunes(n);
    }
}
