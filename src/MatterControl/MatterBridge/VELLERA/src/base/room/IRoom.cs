/*
 * Declares IRoom, a room interface with no members.
 */
namespace VELLERA
{
    public interface IRoom
    {
    }
}
