/*
 * Wraps a call's outcome. NodeJS.Run sets Data and IsFinished on success, and puts the exception
 * message in Discription on failure.
 */
namespace Core.Framework
{
    /// <summary>
    /// 方法执行结果
    /// </summary>
    public class MethodResult<T>
    {
        public bool IsFinished { get; set; }

        public T Data { get; set; }

        /// <summary>
        /// 失败原因
        /// </summary>
        public string Discription { get; set; }

        public object Debug { get; set; }
    }
}
