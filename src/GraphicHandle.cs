/*
 * Saves a tablet's current picture as a timestamped JPEG under biji\<address> beside the program,
 * then clears the canvas. Returns the path, or null when there is no image or saving fails.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Whl.Tool;
using System.Net.NetworkInformation;
using System.IO.Ports;

namespace QualaRix
{
    public class GraphicHandle
    {
        public static string BijiSaveImgJpg(Graphics graphics, PictureBox pictureBox, string mac)
        {
            try
            {
                if (pictureBox == null || pictureBox.Image == null) return null;
                string rootDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "biji", mac);
                if (!Directory.Exists(rootDir))
                {
                    Directory.CreateDirectory(rootDir);
                }
                // Ticks in the file name keep successive saves from one tablet apart.
                string savePath = Path.Combine(rootDir, DateTime.Now.Ticks.ToString() + ".jpg");
                pictureBox.Image.Save(savePath, ImageFormat.Jpeg);
                // Clearing both the picture box and the graphics leaves a blank white canvas for
                // the next answer.
                pictureBox.Image = null;

                graphics.Clear(Color.White);
                graphics.Save();
                return savePath;
            }
            catch (Exception ex)
            {
                LogHelpter.AddLog("笔记为图片异常，" + ex.Message, mark: "error===bijiImg");
            }
            return null;
        }
    }
}
