// Stand-in for Smartstore's widget base (Smartstore.Core.Widgets): something a page renders in a zone.
namespace Smartstore.Core.Widgets
{
    public abstract class Widget
    {
        public int Order { get; set; }
        public bool Prepend { get; set; }
    }
}
