/*
 * Callbacks through which a configuration protocol reports read results and write outcomes.
 */
using TAG08.Configure.Model;

namespace TAG08.Configure.Config
{
    public interface IConfigListener
    {
        void OnReadConfig(string commandID, Command command);

        void OnWriteConfig(string commandID, bool status, string data);
    }
}
