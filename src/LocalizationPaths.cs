/*
 * Builds the path of the languages folder beside the application.
 */
using System;
using System.IO;

internal static class LocalizationPaths
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "languages");
}
