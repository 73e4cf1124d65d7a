/*
 * Immutable record pairing Base64 salt and verifier strings with an iteration count.
 */
namespace WELMERO.Core.Models;

public sealed record FolderPasswordData(
    string SaltBase64,
    string VerifierBase64,
    int Iterations);
