// Stand-in for the Fluent.Ribbon package, which no registry here serves. The client uses only its
// theme provider, which it hands to ControlzEx's LibraryTheme.
using ControlzEx.Theming;

namespace Fluent
{
}

namespace Fluent.Theming
{
    public class RibbonLibraryThemeProvider : LibraryThemeProvider
    {
        public static readonly RibbonLibraryThemeProvider DefaultInstance = new RibbonLibraryThemeProvider();
    }
}
