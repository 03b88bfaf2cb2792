// Stand-in for the ControlzEx package, which no registry here serves. It holds only the theming
// members the client calls: a theme is a resource dictionary named by its "Theme.Name" entry, and
// changing the theme merges that dictionary into the application's resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ControlzEx.Theming
{
    public class LibraryThemeProvider
    {
    }

    public class LibraryTheme
    {
        public LibraryTheme(Uri resourceAddress, LibraryThemeProvider libraryThemeProvider)
        {
            Resources = new ResourceDictionary { Source = resourceAddress };
            Name = Resources["Theme.Name"] as string;
        }

        public ResourceDictionary Resources { get; }
        public string Name { get; }
    }

    public class Theme
    {
        public Theme(LibraryTheme libraryTheme)
        {
            LibraryTheme = libraryTheme;
        }

        public LibraryTheme LibraryTheme { get; }
        public string Name => LibraryTheme.Name;
    }

    public class ThemeManager
    {
        private readonly List<Theme> themes = new List<Theme>();

        public static ThemeManager Current { get; } = new ThemeManager();

        public Theme AddTheme(Theme theme)
        {
            themes.Add(theme);
            return theme;
        }

        /// <summary>The theme whose resources the application holds, if any.</summary>
        public Theme DetectTheme(Application app)
        {
            return themes.FirstOrDefault(t => app.Resources.MergedDictionaries.Contains(t.LibraryTheme.Resources));
        }

        public Theme GetTheme(string name, bool ignoreCase)
        {
            return themes.FirstOrDefault(t => string.Equals(t.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        public Theme ChangeTheme(Application app, Theme newTheme)
        {
            var old = DetectTheme(app);
            if (old != null) app.Resources.MergedDictionaries.Remove(old.LibraryTheme.Resources);
            if (newTheme != null) app.Resources.MergedDictionaries.Add(newTheme.LibraryTheme.Resources);
            return newTheme;
        }
    }
}
