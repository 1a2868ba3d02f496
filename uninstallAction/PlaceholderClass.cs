/*
 * Defines an empty public class whose only constructor takes no arguments and does nothing.
 */
namespace uninstallAction
{
    public class PlaceholderClass
    {
        public PlaceholderClass()
        { 
        }
    }
}
