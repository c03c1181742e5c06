using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
   public class LinearBestFitParams : ILinearBestFitParams
   {
      public LinearBestFitParams(double slope, double intercept, double meanX = Double.NaN)
      {
         this.Slope = slope;
         this.Intercept = intercept;
         this.MeanX = meanX;
      }

      public LinearBestFitParams(IEnumerable<Point> points, double backupSlope = 0.0)
      {
         if (points == null || !points.CountIsGreaterOrEqualTo(2))
         {
            throw new ArgumentOutOfRangeException(nameof(points), "There must be two or more points in order to create a line of best fit.");
         }

         int n = 0;
         double meanY = 0;
         this.Slope = backupSlope;
         foreach (var point in points)
         {
            n++;
            this.MeanX += point.X;
            meanY += point.Y;
         }
         this.MeanX /= n;
         meanY /= n;

         double j = 0;
         double k = 0;
         foreach (Point point in points)
         {
            j += point.Y * (point.X - this.MeanX);
            k += point.X * (point.X - this.MeanX);
         }
         if (k != 0)
         {
            this.Slope = j / k;
         }

         this.Intercept = meanY - this.MeanX * this.Slope;

         double ssTotal = 0; // total sum of squares
         double ssError = 0; // error sum of squares
         foreach (Point point in points)
         {
            double yCalc = this.Intercept + this.Slope * point.X;
            ssTotal += (point.Y - meanY) * (point.Y - meanY);
            ssError += (point.Y - yCalc) * (point.Y - yCalc);
         }
         this.R2 = 1 - ssError / ssTotal;
      }

      /// <summary>
      /// In this case X is defined by the getX method, and Y = Z
      /// </summary>
      /// <param name="points"></param>
      /// <param name="getX"></param>
      public LinearBestFitParams(List<Point3D> points, Func<Point3D, double> getX)
      {
         if (points.Count < 1)
         {
            throw new ArgumentOutOfRangeException(nameof(points), "There must be two or more points in order to create a line of best fit.");
         }

         int n = points.Count;
         double minX = Double.MaxValue;
         double maxX = Double.MinValue;
         double meanZ = 0;
         double j = 0;
         double k = 0;

         foreach (Point3D point in points)
         {
            this.MeanX += getX.Invoke(point);
            meanZ += point.Z;
            minX = Math.Min(getX.Invoke(point), minX);
            maxX = Math.Max(getX.Invoke(point), maxX);
         }
         this.MeanX /= n;
         meanZ /= n;

         foreach (Point3D point in points)
         {
            double x = getX.Invoke(point);
            j += point.Z * (x - this.MeanX);
            k += x * (x - this.MeanX);
         }
         if (k == 0) // edge case don't divide by zero
         {
            this.Slope = 0;
            this.Intercept = meanZ;
         }
         else
         {
            this.Slope = j / k;
            this.Intercept = meanZ - this.MeanX * this.Slope;
         }

         this.MeanX = 0.5 * (minX + maxX);
      }

      public double Slope { get; set; }
      public double Intercept { get; set; }
      public double MeanX { get; set; }
      /// <summary>
      /// r^2 [0,1], how closely the line fits the variables.
      /// </summary>
      public double R2 { get; set; }

      public override string ToString()
      {
         var retValue = new StringBuilder();
         retValue.Append("y = " + Math.Round(this.Slope, 4) + "*x + " + Math.Round(this.Intercept, 4));
         retValue.Append(" [r2 = " + Math.Round(this.R2, 2) + "]");
         return retValue.ToString();
      }

      public string ToMapMathString()
      {
         return this.Slope + " *  [Layer1.Value]  + " + this.Intercept;
      }

      /// <summary>
      /// Computes a value based on the parameters and a passed-in X value.
      /// </summary>
      /// <param name="x"></param>
      /// <returns></returns>
      public double GetY(double x)
      {
         return this.Slope * x + this.Intercept;
      }
   }

   public class ExponentialBestFitParams : ILinearBestFitParams
   {
      /// <summary>
      /// y = A * e ^ (B * x)
      /// </summary>
      public ExponentialBestFitParams(double a, double b)
      {
         this.A = a;
         this.B = b;
      }

      /// <summary>
      /// y = A * e ^ (B * x)
      /// </summary>
      public double A { get; set; }
      /// <summary>
      /// y = A * e ^ (B * x)
      /// </summary>
      public double B { get; set; }
      /// <summary>
      /// r^2 [0,1], how closely the line fits the variables.
      /// </summary>
      public double R2 { get; set; }

      /// <summary>
      /// Provides a string equation from the parameters
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         var retValue = new StringBuilder();
         retValue.Append("y = " + Math.Abs(Math.Round(this.A, 4)) + " * e ^ (" + Math.Round(this.B, 4) + " * x)");
         retValue.Append(" [r2 = " + Math.Round(this.R2, 2) + "]");
         return retValue.ToString();
      }

      /// <summary>
      /// Provides a mathematical equation expressible in MapMath
      /// </summary>
      /// <returns></returns>
      public string ToMapMathString()
      {
         return this.A + " * $exp(" + this.B + " * [Layer1.Value])";
      }
   }

   public class LogarithmicBestFitParams : ILinearBestFitParams
   {
      /// <summary>
      /// y = A * ln(x) + B
      /// </summary>
      public LogarithmicBestFitParams(double slope, double intercept)
      {
         this.Slope = slope;
         this.Intercept = intercept;
      }

      /// <summary>
      /// y = A * ln(x) + B
      /// </summary>
      public double Slope { get; set; }
      /// <summary>
      /// y = A * ln(x) + B
      /// </summary>
      public double Intercept { get; set; }
      /// <summary>
      /// r^2 [0,1], how closely the line fits the variables.
      /// </summary>
      public double R2 { get; set; }

      /// <summary>
      /// Provides a string equation from the parameters
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         var retValue = new StringBuilder();
         retValue.Append("y = " + Math.Round(this.Slope, 4) + " * ln(x) + " + Math.Round(this.Intercept, 4));
         retValue.Append(" [r2 = " + Math.Round(this.R2, 2) + "]");
         return retValue.ToString();
      }

      /// <summary>
      /// Provides a mathematical equation expressible in MapMath
      /// </summary>
      /// <returns></returns>
      public string ToMapMathString()
      {
         return this.Slope + " * $log([Layer1.Value]) + " + this.Intercept;
      }
   }

   public class PowerBestFitParams : ILinearBestFitParams
   {
      /// <summary>
      /// y = A * x^B
      /// </summary>
      public PowerBestFitParams(double a, double b)
      {
         this.A = a;
         this.B = b;
      }

      /// <summary>
      /// y = A * x^B
      /// </summary>
      public double A { get; set; }
      /// <summary>
      /// y = A * x^B
      /// </summary>
      public double B { get; set; }
      /// <summary>
      /// r^2 [0,1], how closely the line fits the variables.
      /// </summary>
      public double R2 { get; set; }

      /// <summary>
      /// Provides a string equation from the parameters
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         var retValue = new StringBuilder();
         retValue.Append("y = " + Math.Round(this.A, 4) + " * (x^" + Math.Round(this.B, 4) + ")");
         retValue.Append(" [r2 = " + Math.Round(this.R2, 2) + "]");
         return retValue.ToString();
      }

      /// <summary>
      /// Provides a mathematical equation expressible in MapMath
      /// </summary>
      /// <returns></returns>
      public string ToMapMathString()
      {
         return this.A + " * $pow([Layer1.Value]," + this.B + ")";
      }
   }

   public class PolynomialBestFitParams : ILinearBestFitParams
   {
      public PolynomialBestFitParams(List<double> coefficients)
      {
         this.Coefficients = coefficients;
      }

      /// <summary>
      /// y = Coefficients[0] + Coefficients[1] * x1 + Coefficients[2] * x2 + ... 
      /// </summary>
      public List<double> Coefficients { get; set; }
      /// <summary>
      /// r^2 [0,1], how closely the line fits the variables.
      /// </summary>
      public double R2 { get; set; }

      /// <summary>
      /// Provides a string equation from the parameters
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         var retValue = new StringBuilder();
         retValue.Append("y = ");
         for (int i = 0; i < Coefficients.Count; i++)
         {
            if (i == 0)
               retValue.Append(Math.Round(Coefficients[i], 4));
            else if (Coefficients[i] >= 0)
               retValue.Append(" + " + Math.Round(Coefficients[i], 4) + "*x" + i);
            else
               retValue.Append(" - " + Math.Abs(Math.Round(Coefficients[i], 4)) + "*x" + i);
         }
         retValue.Append(" [r2 = " + Math.Round(this.R2, 2) + "]");
         return retValue.ToString();
      }

      /// <summary>
      /// Provides a mathematical equation expressible in MapMath
      /// </summary>
      /// <returns></returns>
      public string ToMapMathString()
      {
         var retValue = new StringBuilder();
         for (int i = 0; i < Coefficients.Count; i++)
         {
            if (i == 0)
               retValue.Append(Coefficients[i]);
            else if (Coefficients[i] >= 0)
               retValue.Append(" + " + Coefficients[i] + " * $pow([Layer1.Value]," + i + ")");
            else
               retValue.Append(" - " + Math.Abs(Coefficients[i]) + " * $pow([Layer1.Value]," + i + ")");
         }
         return retValue.ToString();
      }
   }
}
