// Stand-in for the host's WinForm.Core.Menu assembly: the menu that modules may add views to.
namespace WinForm.Core.Menu
{
    public interface IMenuManager
    {
    }
}
