using Headend.Core.Jobs;

namespace Headend.Data {
	/// <summary>
	/// The one object the client sees instead of a DbContext.
	/// <para>Reads are NOT exposed from here — the client reads the <c>Design</c> graph and
	/// navigates it. Mutations go through this object so they are serialized and atomic.</para>
	/// </summary>
	public interface IJobSession : IAsyncDisposable {
		/// <summary>
		/// The working copy being edited.
		/// </summary>
		JobDesign Design { get; }

		/// <summary>
		/// Saves the working copy as a new revision.
		/// </summary>
		/// <exception cref="ConflictException">The design in the store is newer than Design.RevisionOf.</exception>
		Task SaveAsync(CancellationToken ct = default);

		/// <summary>
		/// Raised when something changed elsewhere. Handlers must not block.
		/// </summary>
		event Action<string>? ChangedElsewhere;

		/// <summary>
		/// Something changed, so re-read what you are showing. Does nothing unless an
		/// implementation provides it.
		/// </summary>
		event Action<JobUpdate>? Updated { add { } remove { } }

		/// <summary>
		/// Another process on this machine saved to the file, so its body is newer than this
		/// handle's. Does nothing unless an implementation provides it.
		/// </summary>
		event Action<string>? Poked { add { } remove { } }

		/// <summary>
		/// Bring the working copy up to the store's newest body. There is no push; the client
		/// reacts to a change by asking. Completes at once unless an implementation provides it.
		/// </summary>
		Task PullAsync(CancellationToken ct = default) => Task.CompletedTask;
	}

	/// <summary>
	/// One event's worth of news: which jobs changed, which job types they carry, who changed them,
	/// any conflicts, and whether jobs were added. Carried with <c>Updated</c> so a view can decide
	/// whether the change is one it is actually showing.
	/// </summary>
	public sealed record JobUpdate(IReadOnlySet<Guid> Changed, IReadOnlySet<string> Types, IReadOnlyList<string> By,
		IReadOnlyList<string> Conflicts, bool Added);
}
