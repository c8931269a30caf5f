/*
 * Declares an interface that has no members.
 */
namespace torneTec.EIF.Datamanager
{
    public interface IFUndoRedo
    {
    }
}
