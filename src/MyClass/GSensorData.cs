/*
 * Holds one three-axis sensor reading as plain X, Y and Z doubles.
 */
namespace TransformService.MyClass {
    public class GSensorData {
        public double X;
        public double Y;
        public double Z;

        public GSensorData(double x, double y, double z) {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
