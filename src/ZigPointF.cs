/*
 * Stores one pen sample behind plain setter and getter methods. There are no range checks, so any
 * coordinate or pressure is kept as given.
 */
namespace QualaRix
{
    /// <summary>
    /// 手写板上的一个点：坐标和压力值
    /// </summary>
    public class ZigPointF
    {
        private float x;
        private float y;
        private int p;

        public void SetX(float x) { this.x = x; }
        public void SetY(float y) { this.y = y; }
        public void SetP(int p) { this.p = p; }
        public float GetX() { return x; }
        public float GetY() { return y; }
        public int GetP() { return p; }
    }
}
