/*
 * Keeps the current lesson as raw JSON in one file beside the executable. Save overwrites the file
 * whole, load parses it, and delete removes it. A missing file loads as a default LessonView with
 * null strings and a zero end time.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace QualaRix
{
    /// <summary>
    /// 本地保存的课程（exe 旁边的 lesson.json）
    /// </summary>
    public class LessonFileHandle
    {
        private static readonly string path = Path.Combine(AppContext.BaseDirectory, "lesson.json");

        public void SaveLocalFileLesson(string json)
        {
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// 没有文件时返回空的 LessonView
        /// </summary>
        public LessonView GetLessonByLocalFile()
        {
            if (!File.Exists(path)) return new LessonView();
            return JsonConvert.DeserializeObject<LessonView>(File.ReadAllText(path));
        }

        public void DelLocalFileLesson()
        {
            File.Delete(path);
        }
    }
}
