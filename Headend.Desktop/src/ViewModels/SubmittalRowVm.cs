/*
 * Holds the view-model rows for the submittal screens: outline entries, history entries and
 * builder product lines. Outline rows never change after they are built, and each row's kind
 * follows from the signs of its group and item. History rows keep only an id and look up the live
 * submittal from their owner on every read. Status edits go back through a callback. Builder rows
 * report each include toggle through a callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using Headend.Core.Drawing;
using Headend.Core.Submittals;
using Headend.Data;
using Headend.Desktop.Services;
using Headend.Integrations;

namespace Headend.Desktop.ViewModels;

/// <summary>
/// One outline entry. Section titles and submittal titles are headings; products are lines. Submittal
/// titles and cover pages are fixed, like the equipment list and cover letter.
/// </summary>
public sealed class OutlineRowVm
{
	public OutlineRowVm(int group, int item, string text, string detail, int startPage = 0, bool missing = false)
	{
		Group = group;
		Item = item;
		Text = text;
		Detail = detail;
		// A start page of zero or less gives blank page text.
		PageText = startPage > 0 ? $"p. {startPage}" : "";
		IsMissing = missing;
	}
	public int Group { get; }
	public int Item { get; }
	public string Text { get; }
	public string Detail { get; }
	public string PageText { get; }
	/// <summary>
	/// Group -1 makes a fixed row, group 2 with item -1 makes a heading, and item 0 or higher makes
	/// a product.
	/// </summary>
	public bool IsFixed => Group < 0;
	public bool IsHeading => Group >= 0 && Item < 0;
	public bool IsProduct => Item >= 0;
	public bool IsMissing { get; }
}

/// <summary>One submittal in the project's history, with status included.</summary>
public sealed class SubmittalHistoryVm : ObservableObject
{
	private readonly SubmittalsViewModel owner;
	private readonly Guid id;
	private readonly Action<Submittal, SubmittalStatus> setStatus;

	public SubmittalHistoryVm(SubmittalsViewModel owner, Guid id,
			Action<Submittal, SubmittalStatus> setStatus)
	{
		this.owner = owner;
		this.id = id;
		this.setStatus = setStatus;
	}

	/// <summary>
	/// An id the owner no longer finds gives an empty submittal instead of null.
	/// </summary>
	public Submittal Submittal => owner.Live(id) ?? new Submittal();
	public string Number => Submittal.Label;
	public string Title => Submittal.Title;
	public string Date => Submittal.Date.LocalDateTime.ToString("M/d/yyyy");
	public string By => Submittal.By;
	/// <summary>
	/// For example, 3 parts, 12 pages, drawings and ResubmittalOf 2 read "3 products · 12 pages ·
	/// with drawings · resubmittal of 02".
	/// </summary>
	public string Details => $"{Submittal.PartIds.Count} products · {Submittal.PageCount} pages" +
			(Submittal.IncludedDrawings ? " · with drawings" : "") +
			(Submittal.ResubmittalOf is int n ? $" · resubmittal of {n:00}" : "");
	public string CommentsText => Submittal.Comments.Count == 0 ? "" :
			Submittal.OpenComments > 0 ? $"{Submittal.OpenComments} of {Submittal.Comments.Count} comments open" :
			$"{Submittal.Comments.Count} comments, all closed";

	public static IReadOnlyList<string> StatusChoices { get; } =
	[
		..Enum.GetValues<SubmittalStatus>().Select(SubmittalStatuses.Text),
	];

	public string Status
	{
		get => SubmittalStatuses.Text(Submittal.Status);
		set
		{
			// Text that matches no status falls back to the enum's default value.
			SubmittalStatus status = Enum.GetValues<SubmittalStatus>()
					.FirstOrDefault(x => SubmittalStatuses.Text(x) == value);
			// The callback runs only on a real change, but the notification is always raised so
			// the view shows the stored status again.
			if (value is not null && status != Submittal.Status)
				setStatus(Submittal, status);
			OnPropertyChanged(nameof(Status));
		}
	}

	public bool HasOpen => Submittal.OpenComments > 0;

	/// <summary>
	/// Call this after comments or status change elsewhere, so the view re-reads them.
	/// </summary>
	public void Update()
	{
		OnPropertyChanged(nameof(CommentsText));
		OnPropertyChanged(nameof(HasOpen));
		OnPropertyChanged(nameof(Status));
	}
}

/// <summary>One product line in the submittal builder.</summary>
public sealed partial class SubmittalRowVm : ObservableObject
{
	private readonly Action changed;

	public SubmittalRowVm(SubmittalLine line, bool include, Action changed)
	{
		this.changed = changed;
		Line = line;
		// Writing the backing field directly means building a row does not fire the callback.
		this.include = include;
	}

	public SubmittalLine Line { get; }
	public string Section => Line.Section;
	public string Manufacturer => Line.Manufacturer;
	public string PartNumber => Line.PartNumber;
	public string Description => Line.Description;
	public int Quantity => Line.Quantity;
	public string DataSheet => Line.DataSheets.Count switch
	{
		0 => "Missing",
		1 => "Yes",
		{ } n => $"Yes ({n})",
	};
	public bool IsMissing => Line.DataSheets.Count == 0;
	/// <summary>
	/// SoldOnly takes precedence when both flags are set.
	/// </summary>
	public string Note => Line.SoldOnly ? "Sold, not in design" :
			Line.ByOthers ? "By others" : "";

	[ObservableProperty]
	private bool include;
	partial void OnIncludeChanged(bool value) => changed();
}
