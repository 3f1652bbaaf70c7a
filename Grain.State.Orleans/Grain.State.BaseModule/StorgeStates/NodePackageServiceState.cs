/*
 * Holds the names of installed packages; a new instance starts with an empty list.
 */
using System.Collections.Generic;

namespace Grain.State.BaseModule.StorgeStates
{
    /// <summary>
    /// NodePackage状态
    /// </summary>
    public class NodePackageServiceState
    {
        public List<string> InstallPackageList { get; set; } = new List<string>();
    }
}
