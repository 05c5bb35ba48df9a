/*
 * Holds the values that client and server must agree on: protocol and port, grid and chunk sizes,
 * step timing, chat and streaming ranges, and name, password and chat limits. PasswordProblem
 * turns a candidate password into one readable message, or null when it passes. It checks length
 * first and returns at once, then gathers every missing character class into a single sentence.
 */
namespace Zenratro.Shared;

/// <summary>Stałe współdzielone między klientem i serwerem.</summary>
public static class GameConstants
{
    public const ushort ProtocolVersion = 24;
    public const int DefaultPort = 7300;

    /// <summary>Rozmiar kratki w świecie (px).</summary>
    public const int TileSize = 32;

    /// <summary>Rozmiar chunka świata (kratki).</summary>
    public const int ChunkSize = 16;

    /// <summary>Długość jednego kroku w ms.</summary>
    public const int StepMs = 260;

    /// <summary>Visibility czatu lokalnego – prostokąt wokół gracza.</summary>
    public const int SayRangeX = 12;
    public const int SayRangeY = 9;

    /// <summary>Obszar wokół gracza, dla którego serwer streamuje chunki.</summary>
    public const int ChunkStreamRangeX = 20;
    public const int ChunkStreamRangeY = 14;

    public const int MaxNameLength = 20;
    public const int MinPasswordLength = 6;
    public const int MaxPasswordLength = 64;

    /// <summary>Wymagane minimum: długość + mała litera + duża litera + cyfra + znak specjalny.</summary>
    public const int StrongPasswordLength = 8;
    /// <summary>
    /// This text describes the same rules PasswordProblem enforces (8 characters, lower, upper,
    /// digit, special), so change both together.
    /// </summary>
    public const string PasswordRules = "Hasło: co najmniej 8 znaków, w tym mała i duża litera, cyfra i znak specjalny.";
    public const int MinNameLength = 3;
    public const int MaxChatLength = 200;

    /// <summary>Opis problemu z hasłem (null = hasło spełnia reguły).</summary>
    public static string? PasswordProblem(string password)
    {
        // The lower bound here is StrongPasswordLength (8), not MinPasswordLength (6). A
        // 7-character password gets only the length message, even if it also lacks character
        // classes.
        if (password.Length < StrongPasswordLength) return $"Hasło musi mieć co najmniej {StrongPasswordLength} znaków.";
        if (password.Length > MaxPasswordLength) return $"Hasło może mieć najwyżej {MaxPasswordLength} znaki.";
        var missing = new List<string>();
        if (!password.Any(char.IsLower)) missing.Add("małą literę");
        if (!password.Any(char.IsUpper)) missing.Add("dużą literę");
        if (!password.Any(char.IsDigit)) missing.Add("cyfrę");
        // A special character is anything that is not a letter, digit or whitespace, so a space
        // does not count: "Abcdefg1 " still fails this check.
        if (!password.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c))) missing.Add("znak specjalny (np. ! ? # @ %)");
        // Missing classes are joined with commas in check order. For example, "abcdefgh" passes
        // length and lowercase, so it yields one sentence naming uppercase, digit and special
        // character.
        return missing.Count == 0 ? null : "Hasło musi zawierać też " + string.Join(", ", missing) + ".";
    }
}
