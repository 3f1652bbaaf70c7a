/*
 * Holds a cloud function's runtime state: its key, module path, an initialization flag and
 * dynamically typed data loaded from the module.
 */
namespace Grain.State.BaseModule.StorgeStates
{
    /// <summary>
    /// 云函数运行时 状态
    /// </summary>
    public class CloudRunningFunctionState
    {
        public string StateKey { get; set; }

        public string ModulePath { get; set; }

        /// <summary>
        /// v8环境下的状态是否已被初始化
        /// </summary>
        public bool Initialization { get; set; } = false;

        public dynamic Data { get; set; }
    }
}
