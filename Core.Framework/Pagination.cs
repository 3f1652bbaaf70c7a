/*
 * Carries one page of query results with its page number, page size and total record count.
 */
namespace Core.Framework
{
    /// <summary>
    /// 分页
    /// </summary>
    public class Pagination
    {
        public int page { get; set; }

        public int rows { get; set; }

        /// <summary>
        /// 总记录数
        /// </summary>
        public int records { get; set; }

        public object Data { get; set; }
    }
}
