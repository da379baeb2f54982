/*
 * Declares an empty class with no members, so nothing here runs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;

namespace ModularEngineer.Command
{
    public class AuthManager
    {
    }
}
