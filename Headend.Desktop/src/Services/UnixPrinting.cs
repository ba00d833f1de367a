/*
 * Prints drawing sheets through the CUPS command-line tools on macOS and Linux. Printers lists
 * queue names from lpstat, and PaperSizes reads one printer's PageSize option line, filling a
 * shared map from display labels to raw keywords. Print writes the sheets to a temporary PDF and
 * passes it to lp, adding a media option only when the label it gets came from the latest
 * PaperSizes call. Every tool goes through Run, which turns a missing tool, a timeout or a nonzero
 * exit into null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Headend.Core.Drawing;
using Headend.Output;

namespace Headend.Desktop.Services;

/// <summary>Printing through CUPS on macOS and Linux. Every job is written as its own PDF and sent to `lp`;
/// the paper size comes off the printer's keyword.</summary>
public static partial class UnixPrinting
{
    /// <summary>
    /// Label-to-keyword map, rebuilt by each PaperSizes call and read by Print.
    /// </summary>
    private static readonly Dictionary<string, string> _keywords = new();

    /// <summary>
    /// True when lpstat -e runs and exits 0, even if it lists no printers.
    /// </summary>
    public static bool Available => !OperatingSystem.IsWindows() && Run("lpstat", "-e") != null;

    public static List<string> Printers()
    {
        if (OperatingSystem.IsWindows()) return new();
        var list = Run("lpstat", "-e")?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                   ?? new List<string>();
        // when `lpstat -e` lists nothing, fall back to the printers that accept jobs
        if (list.Count == 0) list = Run("lpstat", "-a")?.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ', 2)[0].Trim()).Where(n => n.Length > 0).ToList() ?? new List<string>();
        return list.Distinct().ToList();
    }

    /// <summary>Paper sizes the printer itself advertises. Each entry's name carries the keyword the
    /// printer expects, so a driver that knows its paper will know the page.</summary>
    public static List<(string Name, double W, double H)> PaperSizes(string printer)
    {
        // Cleared first so labels from a printer queried earlier can't lend their keyword to this
        // one.
        _keywords.Clear();
        // lpoptions -l prints lines such as "PageSize/Media Size: *Letter Legal A4". The first
        // line starting with PageSize is used, and the keywords follow its first colon.
        var line = (Run("lpoptions", "-p", printer, "-l") ?? "")
            .Split('\n').FirstOrDefault(l => l.StartsWith("PageSize", StringComparison.OrdinalIgnoreCase)) ?? "";
        var colon = line.IndexOf(':');
        var list = new List<(string, double, double)>();
        if (colon < 0) return list;
        foreach (var tok in line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var key = tok.TrimStart('*');                 // the default is starred
            // Keywords that Size can neither name nor measure are skipped.
            if (Size(key) is not var (name, w, h)) continue;
            var label = name + " (" + key + ")";
            _keywords[label] = key;
            // The longer side is stored first, so Letter's 8.5 × 11 becomes W 11, H 8.5.
            list.Add((label, Math.Max(w, h), Math.Min(w, h)));
        }
        return list;
    }

    /// <summary>
    /// Known names, in short or long form, map to sizes in inches. Any other keyword is measured
    /// from a pattern like 11x17in or 210x297mm, with millimetres divided by 25.4, so
    /// custom_210x297mm gives "8.3 × 11.7". A size with either side of 3 inches or less is
    /// rejected.
    /// </summary>
    private static (string Name, double W, double H)? Size(string key) => key.ToLowerInvariant() switch
    {
        "letter" or "na_letter_8.5x11in" => ("Letter 8.5 × 11", 8.5, 11),
        "legal" or "na_legal_8.5x14in" => ("Legal 8.5 × 14", 8.5, 14),
        "tabloid" or "ledger" or "11x17" or "na_ledger_11x17in" => ("Tabloid 11 × 17", 11, 17),
        "archc" or "arch_c" or "arch-c" or "na_arch-c_18x24in" => ("ARCH C 18 × 24", 18, 24),
        "ansid" or "na_d_22x34in" => ("ANSI D 22 × 34", 22, 34),
        "archd" or "arch_d" or "arch-d" or "na_arch-d_24x36in" => ("ARCH D 24 × 36", 24, 36),
        "arche1" => ("ARCH E1 30 × 42", 30, 42),
        "na_arch-e3_27x39in" => ("ARCH E3 27 × 39", 27, 39),
        "arche" or "arch_e" or "arch-e" or "na_arch-e_36x48in" => ("ARCH E 36 × 48", 36, 48),
        "a4" or "iso_a4_210x297mm" => ("A4", 8.27, 11.69),
        "a3" or "iso_a3_297x420mm" => ("A3", 11.69, 16.54),
        "a2" or "iso_a2_420x594mm" => ("A2", 16.54, 23.39),
        "a1" or "iso_a1_594x841mm" => ("A1", 23.39, 33.11),
        "a0" or "iso_a0_841x1189mm" => ("A0", 33.11, 46.81),
        _ => SizeWords().Match(key.ToLowerInvariant()) is { Success: true } m
             && double.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var a)
             && double.TryParse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, out var b)
             && (m.Groups[3].Value is not "mm" || (a /= 25.4) > 0 && (b /= 25.4) > 0) && a > 3 && b > 3
             ? ($"{a:0.#} × {b:0.#}", a, b) : null,
    };
    [GeneratedRegex(@"(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)(in|mm)\b")]
    private static partial Regex SizeWords();

    public static void Print(string printer, string paperName, IReadOnlyList<Sheet> sheets, PlotOptions o,
        int copies, string documentName)
    {
        // A fresh GUID name keeps jobs from overwriting each other's PDF. The finally block
        // deletes the file whether or not lp takes it.
        var path = Path.Combine(Path.GetTempPath(), $"headend-plot-{Guid.NewGuid():N}.pdf");
        try
        {
            Plotter.WritePdf(sheets, path, o, documentName, "");
            // A copy count below 1 is raised to 1.
            var args = new List<string> { "-d", printer,
                "-n", Math.Max(1, copies).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-t", documentName };
            // An unknown label adds no media option, so the printer's default paper is used.
            if (_keywords.TryGetValue(paperName, out var media)) { args.Add("-o"); args.Add("media=" + media); }
            // Asks CUPS to print the PDF at its own size instead of fitting it to the page.
            args.Add("-o"); args.Add("print-scaling=none");
            args.Add(path);
            if (Run("lp", [.. args]) == null)
                throw new InvalidOperationException("The printer \"" + printer + "\" didn't take the job. Check it in your system's printer settings.");
        }
        finally { try { File.Delete(path); } catch (IOException) { } }

    }

    private static string? Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi); if (p == null) return null;
            // Both streams are read while waiting so a full pipe can't stall the child. Error
            // output is drained and ignored.
            var outputTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 15 seconds the child is killed and null returned. If the child has already
            // exited, Kill's InvalidOperationException is ignored.
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch (InvalidOperationException) { } return null; }
            var output = outputTask.Result;
            return p.ExitCode == 0 ? output : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }
}
