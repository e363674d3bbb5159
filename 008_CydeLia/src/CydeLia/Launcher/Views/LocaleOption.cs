/*
 * Declares an immutable record that pairs a tag with a name and compares by value.
 */
namespace CydeLia.Launcher.Views
{
    public record LocaleOption(string Tag, string Name);
}
