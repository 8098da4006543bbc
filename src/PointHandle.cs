/*
 * Decodes a 5-byte pen sample into two signed 16-bit coordinates and a pressure of 0 to 255. On
 * little-endian hardware, the first byte of each coordinate pair is its low byte.
 */
using System;

namespace QualaRix
{
    public class PointHandle
    {
        public static ZigPointF DecodeData(byte x1, byte x2, byte y1, byte y2, byte pressureValue)
        {
            ZigPointF zigPoint = new ZigPointF();
            float realX = BitConverter.ToInt16(new byte[2] { x1, x2 }, 0);
            float realY = BitConverter.ToInt16(new byte[2] { y1, y2 }, 0);
            int pressure = pressureValue;
            zigPoint.SetX(realX);
            zigPoint.SetY(realY);
            zigPoint.SetP(pressure);
            return zigPoint;
        }
    }
}
