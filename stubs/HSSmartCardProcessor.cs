// Stand-in for the maker's HSSmartCardProcessor library, which is not available here:
// IPIVAPISmartCardProcessor extends this interface, and nothing calls a member of it.
namespace HSSmartCardProcessor
{
    public interface ISCardProcessor
    {
    }
}
