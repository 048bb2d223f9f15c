/*
 * Stores the three collaborators passed to its constructor in private fields; the class exposes no
 * other members.
 */
using CommonAPI;
using LocalOprations;
using System.Net.Http;
using Newtonsoft.Json;
using System.Web;

namespace MOCommunicator
{
    public class PermissionService
    {
        /// <summary>
        /// Keeps the instances exactly as given, with no null checks, so any field can be null.
        /// </summary>
        public PermissionService(TokkenHandler objTokenHandler, LogGenerator logger, LocalOprations.CExecutionHandlerForBackend CExeHandler)
        {
            m_objLogger = logger;
            m_objTokenHandler = objTokenHandler;
            m_CExeHandler = CExeHandler;
        }
        TokkenHandler m_objTokenHandler = null;
        LogGenerator m_objLogger = null;
        LocalOprations.CExecutionHandlerForBackend m_CExeHandler = null;
    }
}
