/*
 * Works out where the centre of a star image points near the north celestial pole, by matching
 * star patterns in the image against a SQLite star catalogue. Star blobs found by OpenCV become
 * centroids, and each centroid with its three nearest neighbours forms a quad, described by five
 * sorted distance ratios that do not change with scale or rotation. For each search window,
 * catalogue stars are projected onto a tangent plane at the pole and turned into quads the same
 * way. Quads whose ratios match give point pairs for a least-squares affine fit from image pixels
 * to that plane. The image centre is then mapped back to right ascension and declination. The
 * image quads are built once per solve and reused by every window, while abc_X and abc_Y keep the
 * latest successful fit for the public conversion methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Data.Sqlite;
using OpenCvSharp;
using EvmeVo.DataType;
using MathNet.Numerics.LinearAlgebra;
using System.Xaml;
using MathNet.Numerics.LinearAlgebra.Double;
using EvmeVo.Extension;
using System.Security.Cryptography;
using System.Windows.Controls;


namespace EvmeVo.PolarAlignment
{
  /// <summary>
  /// Each solve overwrites this instance's quad lists, width, height, result and fit coefficients,
  /// so overlapping solves on one instance would share that state.
  /// </summary>
  public class PlateSolve
  {
    /// <summary>
    /// Quads built from the current image by MakeImageQuad and read by every MatchDataBaseQuad call
    /// of the same solve.
    /// </summary>
    private List<Quad> _imageQuad = new List<Quad>(1000);
    /// <summary>
    /// Catalogue quads for the latest search window, rebuilt on each MatchDataBaseQuad call.
    /// </summary>
    private List<Quad> _databaseQuad = new List<Quad>(1000);
    /// <summary>
    /// Sky position of the image centre; reset to NaN at the start of each solve and set only when
    /// a fit succeeds.
    /// </summary>
    private PolarCoordinate _resolvedPolar;
    private PolarCoordinate _northPolar;
    public double width;
    public double height;
    /// <summary>
    /// Angular length of the image diagonal in radians; it sets both the size of the catalogue
    /// window and the search stride.
    /// </summary>
    private double _diagonalAngle;
    private double _radiusLength;
    // Setting
    private double _focalLength = 160;
    private double _pixelSize = 3.75;
    private string _dbpath;
    /// <summary>
    /// Coefficients a, b, c of the fit projectedX = a·x + b·y + c from an image pixel to the
    /// projection plane; abc_Y holds the same for Y. They have values only after a successful
    /// match.
    /// </summary>
    public Matrix<double> abc_X;
    public Matrix<double> abc_Y;

    private double _sampleWidth;
    private double _sampleHeight;

    public PlateSolve(double focalLength, double pixelSize)
    {
      _focalLength = focalLength;
      _pixelSize = pixelSize;
      // The path is built from the working directory at construction time, not from the
      // executable's folder.
      _dbpath = Path.Combine(Directory.GetCurrentDirectory(), "star.db");
      _northPolar = new PolarCoordinate(HMS2Rad(0, 0, 0), DegreeMS2Rad(90, 0, 0));
    }

    /// <summary>
    /// Returns the centre's RA and Dec, or a NaN pair when no quad can be built or no window
    /// matches. Cancellation is checked between search windows and raises
    /// OperationCanceledException. The image goes to FindContours, so it must be a single-channel
    /// image in which stars are non-zero blobs.
    /// </summary>
    public PolarCoordinate PolarPlateSolve(Mat image, CancellationToken token)
    {
      _resolvedPolar = new PolarCoordinate(double.NaN, double.NaN);
      width = image.Width;
      height = image.Height;

      // Angle of one pixel; with the defaults, 3.75/1000/(2·160) ≈ 1.17e-5, doubled gives ≈
      // 2.34e-5 rad.
      double pixelRad = 2 * Math.Atan(_pixelSize / 1000.0 / (2 * _focalLength));
      // For a 1920×1080 image the diagonal is ≈ 2203 pixels, so ≈ 0.0516 rad, about 2.96°.
      _diagonalAngle = pixelRad * Math.Sqrt(Math.Pow(width, 2) + Math.Pow(height, 2));

      MakeImageQuad(image);

      if (_imageQuad.Count == 0)
      {
        return _resolvedPolar;
      }

      token.ThrowIfCancellationRequested();

      // Search At North Pole
      PolarCoordinate searchPoint = _northPolar;
      // The first window is a cap around the pole with a radius of half the diagonal.
      if (MatchDataBaseQuad(searchPoint, 0))
      {
        return _resolvedPolar;
      }


      token.ThrowIfCancellationRequested();

      //Near Polar Search
      double strideAngle = _diagonalAngle / 3;
      // With a 0.0516 rad diagonal the stride is ≈ 0.0172 rad, and 10° / 0.0172 ≈ 10.14 rounds up
      // to 11.
      double strideCount = Math.Ceiling(DegreeMS2Rad(10, 0, 0) / strideAngle);

      // Rings sit at declination 90° − i·stride for i from 1 to strideCount − 1; in the example
      // that gives 10 rings reaching down to about 80.1°.
      for (int i = 1; i < strideCount; i++)
      {
        searchPoint.Declination = DegreeMS2Rad(90, 0, 0) - i * strideAngle;
        double corrD = Math.Cos(searchPoint.Declination);
        // Lines of right ascension crowd together near the pole, so the RA width of a window grows
        // by 1/cos(dec); on the first example ring cos ≈ 0.0172 gives ≈ 3 rad.
        double raAngle = _diagonalAngle / corrD;


        // Search At Polar Declination
        double searchRAendpoint = Math.Ceiling(HMS2Rad(24, 0, 0) * corrD / strideAngle);
        double searchRAStrideAngle = HMS2Rad(24, 0, 0) / searchRAendpoint;
        // j runs from 1 through the endpoint, so the last step lands on 2π and the ring is covered
        // once.
        for (int j = 1; j <= searchRAendpoint; j++)
        {
          searchPoint.RightAscension = searchRAStrideAngle * j;

          if (MatchDataBaseQuad(searchPoint, raAngle))
          {
            if (!_resolvedPolar.IsNaN())
            {
              return _resolvedPolar;
            }
          }

          token.ThrowIfCancellationRequested();
        }
      }

      return _resolvedPolar;
    }

    /// <summary>
    /// Builds _imageQuad from blob centroids; for each star it takes the three nearest neighbours
    /// and stores one quad.
    /// </summary>
    private void MakeImageQuad(Mat image)
    {
      _imageQuad.Clear();
      // List retrieval returns every contour without nesting, and the hierarchy is thrown away.
      Cv2.FindContours(image, out Point[][] contours, out _, OpenCvSharp.RetrievalModes.List, ContourApproximationModes.ApproxSimple);

      List<Point2d> points = new List<Point2d>(1000);

      Parallel.ForEach(contours, contour =>
      {
        // This is the diameter of a circle with the contour's area: area 3.14 gives 2.0, which is
        // rejected, while area 4 gives ≈ 2.26, which is kept.
        double radius = Math.Sqrt(Cv2.ContourArea(contour) / Math.PI) * 2;

        if(radius > 2.0)
        {
          Moments moments = Cv2.Moments(contour);
          // List is not thread-safe, so adds are locked, and the order of the points depends on
          // thread timing.
          lock (points)
          {
            points.Add(new Point2d(moments.M10 / moments.M00, moments.M01 / moments.M00));
          }
        }
      });

      int[] indices = Enumerable.Range(0, 4).ToArray();
      // The six index pairs over the four corners, where index 3 stands for the anchor star
      // itself.
      IEnumerable<int[]> combinations = indices.Enumerate(2);

      Parallel.For(0, points.Count, quadIndex =>
      {
        List<Point2d> candidatePointList = new List<Point2d>(100);
        // The far sentinel makes the first real neighbour insert before it, so the list stays
        // sorted by distance.
        candidatePointList.Add(new Point2d(32767, 32767));

        for (int i = 0; i < points.Count; i++)
        {
          if (quadIndex == i) continue;

          double dist = points[quadIndex].DistanceTo(points[i]);

          // Only the first three slots are compared, so a star farther than the current
          // third-nearest is dropped. For example, with neighbours at 5, 8 and 12, a star at 7 is
          // inserted at slot 1.
          for (int j = 0; j < 3; j++)
          {
            if (points[quadIndex].DistanceTo(candidatePointList[j]) > dist)
            {
              candidatePointList.Insert(j, points[i]);
              break;
            }
          }
        }

        // The sentinel is always in the list, so a count of at least 4 means three real
        // neighbours were found and the sentinel is not one of the corners.
        if (candidatePointList.Count >= 4)
        {
          List<double> dists = new List<double>(6);

          foreach (int[] combi in combinations)
          {
            Point2d pt1 = combi[0] == 3 ? points[quadIndex] : candidatePointList[combi[0]];
            Point2d pt2 = combi[1] == 3 ? points[quadIndex] : candidatePointList[combi[1]];
            dists.Add(pt1.DistanceTo(pt2));
          }

          double x = (points[quadIndex].X + candidatePointList[0].X + candidatePointList[1].X + candidatePointList[2].X) / 4.0;
          double y = (points[quadIndex].Y + candidatePointList[0].Y + candidatePointList[1].Y + candidatePointList[2].Y) / 4.0;

          // Dividing by the largest of the six distances removes scale, and distances are
          // unaffected by rotation. After the ascending sort the sixth value is always 1, so only
          // five are stored.
          double largestDistance = dists.Max();
          List<double> normalizedDistances = dists.Select(dist => dist / largestDistance).ToList();
          normalizedDistances.Sort();
          Quad quad = new Quad(x, y, largestDistance, normalizedDistances[0], normalizedDistances[1], normalizedDistances[2], normalizedDistances[3], normalizedDistances[4]);
          lock (_imageQuad)
          {
            _imageQuad.Add(quad);
          }
        }
      });
    }

    /// <summary>
    /// Queries the catalogue window around searchPoint, builds its quads, matches them against
    /// _imageQuad and, given at least three consistent pairs, fits the affine map and sets
    /// _resolvedPolar.
    /// </summary>
    private bool MatchDataBaseQuad(PolarCoordinate searchPoint, double raAngle)
    {
      _databaseQuad.Clear();

      List<PolarCoordinate> polarPointList = new List<PolarCoordinate>(100);

      double decMin, decMax, raMin, raMax;
      if (searchPoint.Declination == DegreeMS2Rad(90, 0, 0))
      {
        decMin = DegreeMS2Rad(90, 0, 0) - _diagonalAngle / 2.0;
        decMax = DegreeMS2Rad(90, 0, 0);
        raMin = HMS2Rad(0, 0, 0);
        raMax = HMS2Rad(24, 0, 0);
      }
      else
      {
        decMin = searchPoint.Declination - _diagonalAngle / 2.0;
        decMax = searchPoint.Declination + _diagonalAngle / 2.0;
        raMin = searchPoint.RightAscension - raAngle / 2.0;
        raMax = searchPoint.RightAscension + raAngle / 2.0;

      }

      // RA wraps at 2π: a raMin of −0.2 becomes ≈ 6.083. That leaves raMax below raMin, which
      // selects the OR query that spans 0h.
      if (raMin < 0)
      {
        raMin += HMS2Rad(24, 0, 0);
      }
      if (raMax > HMS2Rad(24, 0, 0))
      {
        raMax -= HMS2Rad(24, 0, 0);
      }

      string sql = "";
      if (raMax > raMin)
      {
        sql = "select ra2000, dec2000, mag from NorthPole where (dec2000 >= @decMin) AND (dec2000 < @decMax) AND (ra2000 >= @raMin) AND (ra2000 < @raMax) AND mag <= 11.5";
      }
      else
      {
        sql = "select ra2000, dec2000, mag from NorthPole where (dec2000 >= @decMin) AND (dec2000 < @decMax) AND( (ra2000 >= @raMin) OR (ra2000 < @raMax)) AND mag <= 11.5";
      }

      // A new connection is opened and disposed on each call.
      using (var connection = new SqliteConnection($"Filename={_dbpath}"))
      {
        connection.Open();
        var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("@decMin", decMin);
        command.Parameters.AddWithValue("@decMax", decMax);
        command.Parameters.AddWithValue("@raMin", raMin);
        command.Parameters.AddWithValue("@raMax", raMax);
        var reader = command.ExecuteReader();
        while (reader.Read())
        {

          double ra = reader.GetDouble(0);
          double dec = reader.GetDouble(1);
          double mag = reader.GetDouble(2);
          polarPointList.Add(new PolarCoordinate(ra, dec, mag));
        }
      }

      List<Point2dMag> points = new List<Point2dMag>(polarPointList.Count);

      Parallel.ForEach(polarPointList, dbPolar =>
      {
        // Every star is projected about the pole, whatever the search point, so all windows and
        // the final inverse share one plane in arcseconds.
        Point2dMag calcPoint = ToProjection(_northPolar, dbPolar);
        lock (points)
        {
          points.Add(calcPoint);
        }
      });

      int[] indices = Enumerable.Range(0, 5).ToArray();
      int n = 5;
      IEnumerable<int[]> combinations = indices.Enumerate(3);
      // The ten 3-of-5 index subsets used to pick neighbour triples.
      List<int[]> quads = combinations.ToList();

      _databaseQuad = new List<Quad>(points.Count * quads.Count);

      Parallel.For(0, points.Count, quadIndex =>
      {
        List<Point2dMag> candidatePointList = new List<Point2dMag>(100);
        candidatePointList.Add(new Point2dMag(int.MaxValue, int.MaxValue, int.MaxValue));

        for (int i = 0; i < points.Count; i++)
        {
          // Neighbours more than 0.1 magnitude fainter than the anchor (a larger value) are
          // skipped: an anchor of 9.0 accepts 9.1 and rejects 9.2.
          if (quadIndex == i || (points[quadIndex].Mag + 0.1) < points[i].Mag) continue;

          double dist = points[quadIndex].DistanceTo(points[i]);

          // j ≤ n compares up to six slots, so the list can hold more neighbours than the five
          // that quads use.
          for (int j = 0; j <= n; j++)
          {
            if (points[quadIndex].DistanceTo(candidatePointList[j]) > dist)
            {
              candidatePointList.Insert(j, points[i]);
              break;
            }
          }
        }

        // Five neighbours are kept and every 3-of-5 subset forms a quad with the anchor. This
        // gives 10 quads per star, so an image quad can still match when a catalogue star is
        // missing from the image. With only four real neighbours the sentinel is the fifth, and
        // the quads that would take it are skipped, leaving the four quads of the real ones.
        if (candidatePointList.Count >= n)
        {
          foreach (int[] quad in quads)
          {
            if (quad.Contains(candidatePointList.Count - 1)) continue;
            // −1 marks the anchor, and the four entries give six pairs, as in MakeImageQuad.
            IEnumerable<int[]> combi = new int[] { quad[0], quad[1], quad[2], -1 }.Enumerate(2);
            List<double> dists = new List<double>();

            foreach (int[] indice in combi)
            {
              Point2dMag pointA = indice[0] == -1 ? points[quadIndex] : candidatePointList[indice[0]];
              Point2dMag pointB = indice[1] == -1 ? points[quadIndex] : candidatePointList[indice[1]];
              dists.Add(pointA.DistanceTo(pointB));
            }

            double x = (points[quadIndex].X + candidatePointList[quad[0]].X + candidatePointList[quad[1]].X + candidatePointList[quad[2]].X) / 4.0;
            double y = (points[quadIndex].Y + candidatePointList[quad[0]].Y + candidatePointList[quad[1]].Y + candidatePointList[quad[2]].Y) / 4.0;

            double largestDistance = dists.Max();
            List<double> normalizedDistances = dists.Select(dist => dist / largestDistance).ToList();
            normalizedDistances.Sort();
            Quad quadMaterial = new Quad(x, y, largestDistance, normalizedDistances[0], normalizedDistances[1], normalizedDistances[2], normalizedDistances[3], normalizedDistances[4]);
            lock (_databaseQuad)
            {
              _databaseQuad.Add(quadMaterial);
            }
          }
        }
      });

      // Distinct Image and DataBase Quad
      IEnumerable<Quad> distinctImageQuad = _imageQuad.GroupBy(i => i.pointForDistinct).Select(i => i.FirstOrDefault());
      // Quads sharing a pointForDistinct key collapse to the first one. The lists were filled in
      // parallel, so which quad survives can vary between runs.
      IEnumerable<Quad> distinctDatabaseQuad = _databaseQuad.GroupBy(i => i.pointForDistinct).Select(i => i.FirstOrDefault());

      int found = 0;
      double scaleAverage = 0.0;
      List<Quad> matchTargetQuad = new List<Quad>(30);
      List<Quad> matchDatabaseQuad = new List<Quad>(30);
      object matchLock = new object();

      Parallel.ForEach(distinctImageQuad, tQuad =>
      {
        foreach (Quad dQuad in distinctDatabaseQuad)
        {
          double diff1 = Math.Abs(tQuad.normalizedDistance1 - dQuad.normalizedDistance1);
          double diff2 = Math.Abs(tQuad.normalizedDistance2 - dQuad.normalizedDistance2);
          double diff3 = Math.Abs(tQuad.normalizedDistance3 - dQuad.normalizedDistance3);
          double diff4 = Math.Abs(tQuad.normalizedDistance4 - dQuad.normalizedDistance4);
          double diff5 = Math.Abs(tQuad.normalizedDistance5 - dQuad.normalizedDistance5);

          // The mean absolute difference of the five ratios must be at most 0.005; differences
          // summing to 0.02 give 0.004, which is accepted.
          if (((diff1 + diff2 + diff3 + diff4 + diff5) / 5.0) <= 0.005)
          {
            // Projected length per image pixel, in arcseconds because the projection is scaled by
            // R2D; with the defaults it is about 4.83.
            double scale = dQuad.largestDistance / tQuad.largestDistance;

            // One lock guards both lists and the sum, so image and catalogue quads stay paired by
            // index.
            lock (matchLock)
            {
              scaleAverage += scale;

              matchTargetQuad.Add(tQuad);
              matchDatabaseQuad.Add(dQuad);

              found++;
            }
          }
        }
      });

      if (matchTargetQuad.Count != matchDatabaseQuad.Count)
      {
        return false;
      }

      // With no matches this is NaN, but the loop below does nothing and the count check returns
      // false.
      scaleAverage /= matchTargetQuad.Count;

      List<int> deleteIndex = new List<int>();
      for (int i = 0; i < matchTargetQuad.Count; i++)
      {
        // Pairs whose scale differs from the mean by more than 0.8 are treated as chance matches.
        if (Math.Abs((matchDatabaseQuad[i].largestDistance / matchTargetQuad[i].largestDistance) - scaleAverage) > 0.8)
        {
          // Inserting at the front keeps indices descending, so each RemoveAt leaves the indices
          // still waiting valid.
          deleteIndex.Insert(0, i);
        }
      }
      foreach (int i in deleteIndex)
      {
        matchTargetQuad.RemoveAt(i);
        matchDatabaseQuad.RemoveAt(i);
      }

      // Each axis has three unknowns, so at least three pairs are needed.
      if(matchTargetQuad.Count < 3)
      {
        return false ;
      }

      // Calc Coordinate
      double[,] array_matchTargetQuad = new double[matchTargetQuad.Count, 3];
      // Each row is [x, y, 1] of an image quad centroid; the target vector is the catalogue
      // centroid's projected X.
      double[] array_matchDatabaseQuad = new double[matchTargetQuad.Count];

      for (int i = 0; i < matchTargetQuad.Count; i++)
      {
        array_matchTargetQuad[i, 0] = matchTargetQuad[i].x;
        array_matchTargetQuad[i, 1] = matchTargetQuad[i].y;
        array_matchTargetQuad[i, 2] = 1;
        array_matchDatabaseQuad[i] = matchDatabaseQuad[i].x;
      }

      DenseMatrix match = DenseMatrix.OfArray(array_matchTargetQuad);
      DenseMatrix source = DenseMatrix.OfColumnVectors(new DenseVector(array_matchDatabaseQuad));
      // Least squares through the pseudoinverse V·Σ⁺·Uᵀ. S is built rows×cols with reciprocal
      // singular values and transposed, so the shapes are 3×3, 3×n and n×n.
      var svdM = match.Svd(true);

      var S = new DiagonalMatrix(match.RowCount, match.ColumnCount, (1.0 / svdM.S).ToArray());
      var Pseudoinv_X = svdM.VT.Transpose() * S.Transpose() * svdM.U.Transpose();
      // abc_X is a 3×1 column of a, b, c.
      abc_X = Pseudoinv_X * source;

      // The same fit again, with the projected Y as the target.
      double[,] array_matchTargetQuad2 = new double[matchTargetQuad.Count, 3];
      double[] array_matchDatabaseQuad2 = new double[matchTargetQuad.Count];

      for (int i = 0; i < matchTargetQuad.Count; i++)
      {
        array_matchTargetQuad2[i, 0] = matchTargetQuad[i].x;
        array_matchTargetQuad2[i, 1] = matchTargetQuad[i].y;
        array_matchTargetQuad2[i, 2] = 1;
        array_matchDatabaseQuad2[i] = matchDatabaseQuad[i].y;
      }

      DenseMatrix match2 = DenseMatrix.OfArray(array_matchTargetQuad2);
      DenseMatrix source2 = DenseMatrix.OfColumnVectors(new DenseVector(array_matchDatabaseQuad2));
      var svdM2 = match2.Svd(true);

      var S2 = new DiagonalMatrix(match2.RowCount, match2.ColumnCount, (1.0 / svdM2.S).ToArray());
      var Pseudoinv_X2 = svdM2.VT.Transpose() * S2.Transpose() * svdM2.U.Transpose();
      abc_Y = Pseudoinv_X2 * source2;

      double centerX = width / 2;
      double centerY = height / 2;

      // The image centre mapped into the projection plane.
      double calcX = abc_X[0, 0] * centerX + abc_X[1, 0] * centerY + abc_X[2, 0];
      double calcY = abc_Y[0, 0] * centerX + abc_Y[1, 0] * centerY + abc_Y[2, 0];



      _resolvedPolar = ToEquatorialCoordinate(_northPolar, new Point2d(calcX, calcY));

      return true;

    }

    /// <summary>
    /// Gnomonic projection of changePoint onto the plane tangent at centerPoint, in arcseconds,
    /// with X negated. At the pole a star at dec 89° lands at a radius of R2D·cot(89°) ≈ 3600.5.
    /// </summary>
    public Point2dMag ToProjection(PolarCoordinate centerPoint, PolarCoordinate changePoint)
    {
      double targetDec = changePoint.Declination;
      double targetRA = changePoint.RightAscension;
      double centerDec = centerPoint.Declination;
      double centerRA = centerPoint.RightAscension;

      double sinDec1 = Math.Sin(centerDec);
      double cosDec1 = Math.Cos(centerDec);
      double sinDec2 = Math.Sin(targetDec);
      double cosDec2 = Math.Cos(targetDec);
      double difRA = targetRA - centerRA;
      double sinDifRA = Math.Sin(difRA);
      double cosDifRA = Math.Cos(difRA);
      // Arcseconds per radian, 180·3600/π.
      const double R2D = 206264.80624709636;

      // The cosine of the angle from the centre, divided by R2D so that X and Y come out in
      // arcseconds.
      double denom = (cosDec1 * cosDec2 * cosDifRA + sinDec1 * sinDec2) / R2D;
      double X = -cosDec2 * sinDifRA / denom;
      double Y = -(sinDec1 * cosDec2 * cosDifRA - cosDec1 * sinDec2) / denom;
      // The magnitude stored as the third PolarCoordinate value is carried through as radius.
      return new Point2dMag(X, Y, changePoint.radius);
    }

    /// <summary>
    /// Inverts the affine fit by Cramer's rule; abc_X and abc_Y must come from a successful solve,
    /// and y21 must be non-zero for the second step.
    /// </summary>
    public Point2d ToImageProjectionFromDatabaseProjection(Point2d dbPixel)
    {
      double x11 = abc_X[0, 0];
      double x21 = abc_X[1, 0];
      double x31 = abc_X[2, 0];
      double y11 = abc_Y[0, 0];
      double y21 = abc_Y[1, 0];
      double y31 = abc_Y[2, 0];

      Point2d imagePixel = new Point2d();

      imagePixel.X = ((-1.0 * dbPixel.X * y21) + (dbPixel.Y * x21) - (x21 * y31) + (x31 * y21)) / ((-1 * x11 * y21) + (y11 * x21));
      // Back-substitutes X into the Y equation.
      imagePixel.Y = ((dbPixel.Y - y11 * imagePixel.X - y31) / y21);

      return imagePixel;
    }

    /// <summary>
    /// Maps an image pixel through the fitted coefficients, then inverts the pole projection.
    /// </summary>
    public PolarCoordinate ToEquatorialCoordinateFromImageProjection(Point2d imagePixel)
    {
      double x = abc_X[0, 0] * (imagePixel.X) + abc_X[1, 0] * (imagePixel.Y) + abc_X[2, 0];
      double y = abc_Y[0, 0] * (imagePixel.X) + abc_Y[1, 0] * (imagePixel.Y) + abc_Y[2, 0];
      return ToEquatorialCoordinate(_northPolar, new Point2d(x, y));
    }

    /// <summary>
    /// Inverse of ToProjection for a pole centre. The centre's RA is never read, and RA comes from
    /// the polar angle. Example: X 0, Y −3600.5 gives RA 0 and elevation atan(57.29) ≈ 89°.
    /// </summary>
    public PolarCoordinate ToEquatorialCoordinate(PolarCoordinate centerPoint, Point2d pixelCoordinate)
    {
      double centerDec = centerPoint.Declination;
      double t1 = Math.Atan2(-pixelCoordinate.Y, pixelCoordinate.X) - Math.PI / 2.0;
      // At the pole centre this angle equals the declination, since the radius is R2D·cot(dec).
      double elevation = Math.Atan(206264.80624709636 / Math.Sqrt(Math.Pow(pixelCoordinate.X, 2) + Math.Pow(pixelCoordinate.Y, 2)));
      double declination = Math.Asin(Math.Sin(elevation) * Math.Sin(centerDec) - Math.Cos(elevation) * Math.Cos(t1) * Math.Cos(centerDec));
      double rightAscension = t1;
      // Moves the angle into [0, 2π).
      if (rightAscension < 0)
      {
        rightAscension = 2 * Math.PI + rightAscension;
      }
      return new PolarCoordinate(rightAscension, declination);
    }


    /// <summary>
    /// 15° per hour, 0.25° per minute and 1/240° per second; (24, 0, 0) gives 2π.
    /// </summary>
    private double HMS2Rad(double h, double m, double s)
    {
      return ((15 * h) + (0.25 * m) + ((1 / 240.0) * s)) * Math.PI / 180;
    }

    /// <summary>
    /// For negative degrees, minutes and seconds add to the magnitude: (−10, 30, 0) gives −10.5° in
    /// radians.
    /// </summary>
    private double DegreeMS2Rad(double deg, double m, double s)
    {
      if (deg > 0)
      {
        return ((deg + ((1 / 60.0) * m) + ((1 / 3600.0) * s)) * Math.PI) / 180;
      }
      else
      {
        return -((-deg + ((1 / 60.0) * m) + ((1 / 3600.0) * s)) * Math.PI) / 180;
      }
    }
  }
}
