/*
 * Checks prompt text length and trims it, and picks a template prompt over a category prompt when
 * choosing a default.
 */
using System;

namespace LandeLor.Services;

public static class AiDossierPromptPolicy
{
    public const int MaxLength = 12000;

    public static string NormalizeTemplatePrompt(string prompt)
    {
        // Length is checked before trimming, so whitespace counts toward the limit; null counts as
        // zero.
        if ((prompt?.Length ?? 0) > MaxLength)
            throw new ArgumentException("Promptul poate avea cel mult 12000 de caractere.");
        return string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
    }

    public static string ResolveDefault(string templatePrompt, string categoryPrompt)
        => string.IsNullOrWhiteSpace(templatePrompt) ? categoryPrompt?.Trim() ?? "" : templatePrompt.Trim();
}
