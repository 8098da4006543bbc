/*
 * Keeps the current question set as raw JSON in one file beside the executable, and save
 * overwrites it whole. Unlike the lesson file, a missing file loads as null, so callers must check
 * the result.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace QualaRix
{
    /// <summary>
    /// 本地保存的题目组（exe 旁边的 problem.json）
    /// </summary>
    public class ProblemJsonFile
    {
        private static readonly string path = Path.Combine(AppContext.BaseDirectory, "problem.json");

        public void SaveLocalFileProblem(string json)
        {
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// 没有文件时返回 null
        /// </summary>
        public ProblemView GetLocalFileProblem()
        {
            if (!File.Exists(path)) return null;
            return JsonConvert.DeserializeObject<ProblemView>(File.ReadAllText(path));
        }

        public void DelLocalFileProblem()
        {
            File.Delete(path);
        }
    }
}
