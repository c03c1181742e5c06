/*
 * Holds four plane coefficients A, B, C and D, which the constructor sets together and which stay
 * settable afterward.
 */
namespace CommonLib.HelperCode
{
   public class PlaneParameters
   {
      public PlaneParameters(double a, double b, double c, double d)
      {
         this.A = a;
         this.B = b;
         this.C = c;
         this.D = d;
      }

      public double A { get; set; }
      public double B { get; set; }
      public double C { get; set; }
      public double D { get; set; }
   }
}
