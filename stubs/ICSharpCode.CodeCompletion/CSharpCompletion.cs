// Stands in for ICSharpCode.CodeCompletion.CSharpCompletion and ICSharpScriptProvider (served by no
// registry): the completion context, the script provider's usings, variables and namespace plus the
// assemblies whose types completion may offer.
using System.Collections.Generic;
using System.Reflection;

namespace ICSharpCode.CodeCompletion
{
    public interface ICSharpScriptProvider
    {
        string GetUsing();
        string GetVars();
        string GetNamespace();
    }

    public class CSharpCompletion
    {
        public ICSharpScriptProvider ScriptProvider { get; private set; }
        public List<Assembly> Assemblies { get; private set; }

        public CSharpCompletion(ICSharpScriptProvider scriptProvider, IEnumerable<Assembly> assemblies)
        {
            ScriptProvider = scriptProvider;
            Assemblies = new List<Assembly>(assemblies ?? new Assembly[0]);
        }
    }
}
