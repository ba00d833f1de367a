namespace Headend.Data;

/// Raised when the design row's next revision is not exactly the caller's
/// Design.RevisionOf + 1. 409-equivalent.
public sealed class ConflictException(string message) : Exception(message) {
}
