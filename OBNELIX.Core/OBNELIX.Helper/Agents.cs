/*
 * Declares a store that saves a token under a folder id.
 */
namespace OBNELIX.Helper.Agents
{
    public interface IPersistentTokenStore
    {
        void SetToken(string folderId, string token);
    }
}
