namespace QualaRix
{
    public class MyClass
    {
        /// <summary>
        /// 手写板地址，如 1A-2B-3C-4D，也是笔记文件夹名
        /// </summary>
        public string penDataFileName;
    }
}
