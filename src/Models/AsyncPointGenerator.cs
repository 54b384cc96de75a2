/*
 * Turns 2D screen positions into 3D world points on private clones of the model structures, and
 * keeps screen positions for measurable points. The constructor first builds the tables that do
 * not depend on the view (volume corners, triangle vertices, snap edges with their normals). It
 * then builds the screen-space boxes, which are rebuilt on every ViewObservable emission and
 * published by swapping whole dictionaries. Connected mouse positions are handled on
 * Scheduler.Default: screen boxes cull structures and triangles, a ray-triangle test finds the
 * nearest hit, and with SnappingActive the hit moves to a close vertex or else a close edge. The
 * position, normals and structure name then go out through GeneratedPointChanged. Measurable point
 * scanning projects each point and marks it covered when model surface lies in front of it, and
 * GetMeasurablePointsInRect filters by that cache under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows.Media.Media3D;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.Fundamentals;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.SlimDx.Controls;
using NorleZo.SlimDx.Utilities;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using SlimDX;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
public class AsyncPointGenerator
{
    /// <summary>
    /// Holds the clones made in the constructor; every per-triangle and per-point dictionary is
    /// keyed by objects of these clones, so lookups work only with them and never with the caller's
    /// structures.
    /// </summary>
    private readonly List<ModelStructure> modelStructures = new List<ModelStructure>();
    /// <summary>
    /// Emits the world position, its normals and the structure name for each mouse position, or
    /// null when the ray hits nothing.
    /// </summary>
    private readonly Subject<Tuple<Vector3D, IEnumerable<Vector3D>, string>> generatedPointChanged;
    /// <summary>
    /// Serializes scanMeasurablePoints with GetMeasurablePointsInRect, so a reader sees one
    /// complete scan result for its whole loop.
    /// </summary>
    private readonly object scanLock = new object();
    private readonly RoomManager roomManager;
    /// <summary>
    /// These three screen caches are rebuilt together on each view change and replaced as whole
    /// objects through the ...WithInterlocking properties, never changed in place; their boxes have
    /// Z flattened to 0.
    /// </summary>
    private Dictionary<NorleZo.ThreeDModel.SDK.ModelStructure, SlimDX.BoundingBox> modelStructureScreenAreas;
    private Dictionary<NorleZo.ThreeDModel.SDK.ModelTriangle, SlimDX.BoundingBox> triangleScreenAreas;
    private Dictionary<NorleZo.ThreeDModel.SDK.ModelTriangle, IEnumerable<SlimDX.Vector3>> triangleWorldVectors;
    /// <summary>
    /// Built once; the three ModelPoints of each triangle in PointIndices order, matching the order
    /// of the cached world vectors.
    /// </summary>
    private readonly Dictionary<NorleZo.ThreeDModel.SDK.ModelTriangle, IEnumerable<NorleZo.ThreeDModel.SDK.ModelPoint>> triangleVertices;
    /// <summary>
    /// Snap edges keyed by the point pair in the orientation first met; a value holds one normal
    /// for an edge with one triangle or two normals for a crease.
    /// </summary>
    private readonly Dictionary<(NorleZo.ThreeDModel.SDK.ModelPoint, NorleZo.ThreeDModel.SDK.ModelPoint), IEnumerable<Vector3D>> modelEdges;
    /// <summary>
    /// Per measurable point, its projected screen position and whether model surface lies in front
    /// of it; replaced wholesale by each scan.
    /// </summary>
    private Dictionary<NorleZo.MeasuringSetup.Sensors.MeasurablePoint, (Vector3 Pos, bool isCovered)> measurablePointScreenPositions;
    /// <summary>
    /// The eight corners of each structure's axis-aligned volume, projected on every view change to
    /// get the structure's screen box.
    /// </summary>
    private readonly Dictionary<NorleZo.ThreeDModel.SDK.ModelStructure, IEnumerable<Vector3D>> modelStructureVolumeCorners;
    private IDisposable subscriptions;
    private IDisposable mouseSub;
    private IDisposable measurablePointConnection;
    public IObservable<Tuple<Vector3D, IEnumerable<Vector3D>, string>> GeneratedPointChanged { get => generatedPointChanged; }
    public AsyncPointGenerator(IEnumerable<NorleZo.ThreeDModel.SDK.ModelStructure> modelStructures, RoomManager roomManager)
    {
      this.roomManager = roomManager;
      // Warning: While copying the point data is not mandatory, the model structure references are: The structures get disposed by various input validation runs
      foreach (var modelStructure in modelStructures)
      {
        this.modelStructures.Add(modelStructure.Clone());
      }
      // Only the Volume, vertex and edge dictionaries are filled by setUpBaseDictionary; the
      // screen ones start empty and are replaced by updateScreenDictionaries.
      modelStructureScreenAreasWithInterlocking = new Dictionary<ModelStructure, BoundingBox>();
      triangleScreenAreasWithInterlocking = new Dictionary<ModelTriangle, BoundingBox>();
      triangleWorldVectorsWithInterlocking = new Dictionary<ModelTriangle, IEnumerable<Vector3>>();
      measurablePointScreenPositionsWithInterlocking = new Dictionary<MeasurablePoint, (Vector3 Pos, bool isCovered)>();
      modelStructureVolumeCorners = new Dictionary<ModelStructure, IEnumerable<Vector3D>>();
      triangleVertices = new Dictionary<ModelTriangle, IEnumerable<ModelPoint>>();
      modelEdges = new Dictionary<(ModelPoint, ModelPoint), IEnumerable<Vector3D>>();
      // Must run before updateScreenDictionaries, which reads modelStructureVolumeCorners through
      // the indexer and would throw on a missing structure.
      setUpBaseDictionary();
      updateScreenDictionaries();
      this.generatedPointChanged = new Subject<Tuple<Vector3D, IEnumerable<Vector3D>, string>>();
      this.SnappingActive = true;
      // Each view emission rebuilds the screen caches on a background thread while mouse and scan
      // handlers may be reading the previous ones.
      subscriptions = new CompositeDisposable
      {
        // In order to receive always the current data, we use ObserveLatestOn and a observable-compatible thread
        roomManager.ViewObservable.ObserveLatestOn(Scheduler.Default).Subscribe(_ =>
        {
          this.updateScreenDictionaries();
        })
      };
    }

    /// <summary>
    /// Read for each new nearest hit in findIntersectionPointAndNormals, so toggling it affects the
    /// next mouse position without reconnecting.
    /// </summary>
    public bool SnappingActive { get; set; }

    public void ConnectMouse(IObservable<Vector3D> mouseMoveObservable)
    {
      // Drops any earlier stream first, so at most one mouse source drives doGeneratePoint;
      // ObserveLatestOn skips positions that arrive while one is being processed.
      DisconnectMouse();
      mouseSub = mouseMoveObservable.ObserveLatestOn(Scheduler.Default).Subscribe(doGeneratePoint);
    }

    public void DisconnectMouse()
    {
      mouseSub?.Dispose();
      mouseSub = null;
    }

    public void StartMeasurablePointScanning(IObservable<IEnumerable<MeasurablePoint>> measurablePointObservable)
    {
      this.StopMeasurablePointScanning();
      // CombineLatest rescans on a new point set or on a view change, with the latest point set;
      // no scan happens until both sources have emitted once.
      this.measurablePointConnection = measurablePointObservable.CombineLatest(this.roomManager.ViewObservable, (points, _) => points).ObserveLatestOn(Scheduler.Default).Subscribe(this.scanMeasurablePoints);
    }

    public void StopMeasurablePointScanning()
    {
      this.measurablePointConnection?.Dispose();
      this.measurablePointConnection = null;
    }

    /// <summary>
    /// Stops the point scanning and mouse streams before the view subscription;
    /// GeneratedPointChanged itself is not completed here.
    /// </summary>
    public void Dispose()
    {
      this.StopMeasurablePointScanning();
      this.DisconnectMouse();
      this.subscriptions?.Dispose();
      this.subscriptions = null;
    }

    /// <summary>
    /// Returns true when the ray through the screen X/Y hits any triangle; minDistance is the
    /// smallest ray distance over all hits, or float.MaxValue with false when nothing is hit.
    /// </summary>
    public bool DistanceToModelSurfaceInWorld(Vector3 screenPosition, out Vector3D posOnNearZPlaneInWorldCoord, out float minDistance)
    {
      int hitsCount = 0;
      float distance = float.MaxValue;
      Ray ray = this.roomManager.ScreenWorldRay(screenPosition.X, screenPosition.Y);
      foreach (var structure in modelStructures)
      {
        // The cached boxes are flat at Z = 0, so a nonzero Z would make every box Disjoint; this
        // changes only the local copy of the parameter.
        screenPosition.Z = 0.0f;
        if (BoundingBox.Contains(modelStructureScreenAreasWithInterlocking[structure], screenPosition) == ContainmentType.Disjoint)
          continue;
        foreach (var triangle in structure.ModelTriangles)
        {
          if (BoundingBox.Contains(triangleScreenAreasWithInterlocking[triangle], screenPosition) == ContainmentType.Disjoint)
            continue;
          var vectors = triangleWorldVectorsWithInterlocking[triangle].ToArray();
          if (Ray.Intersects(ray, vectors[0], vectors[1], vectors[2], out var thisDist))
          {
            hitsCount++;
            if (thisDist < distance)
            {
              distance = thisDist;
            }
          }
        }
      }
      // Returns the ray origin, not the hit point; callers compare distances from this origin
      // against minDistance.
      posOnNearZPlaneInWorldCoord = ray.Position.ToVector3D();
      minDistance = distance;
      return hitsCount != 0;
    }

    public IEnumerable<MeasurablePoint> GetMeasurablePointsInRect(RectangleF rect, IEnumerable<MeasurablePoint> visiblePoints, bool checkCoveredState)
    {
      // Points with no cached screen position skip both checks below and are always returned.
      List<MeasurablePoint> visiblePointsList = visiblePoints.ToList();
      List<MeasurablePoint> pointsInRect = new List<MeasurablePoint>();
      // ContainsKey and the indexer each read the property again; holding the lock keeps a scan
      // from swapping the dictionary between them.
      lock (this.scanLock)
      {
        foreach (var visiblePoint in visiblePointsList)
        {
          if (this.measurablePointScreenPositionsWithInterlocking.ContainsKey(visiblePoint))
          {
            var (screenPos, isCovered) = this.measurablePointScreenPositionsWithInterlocking[visiblePoint];
            // Not in the rectangle?
            if ((rect.Left > screenPos.X) || (rect.Right < screenPos.X) || (rect.Top > screenPos.Y) || (rect.Bottom < screenPos.Y))
            {
              continue;
            }
            // Covered?
            if (checkCoveredState && isCovered)
            {
              continue;
            }
          }
          pointsInRect.Add(visiblePoint);
        }
      }
      return pointsInRect;
    }

    private Dictionary<ModelStructure, BoundingBox> modelStructureScreenAreasWithInterlocking
    {
      // CompareExchange with null for both value and comparand never changes the field and acts as
      // an atomic, fenced read; Exchange in the setter is the matching atomic write, so readers
      // get either the whole old or the whole new dictionary.
      get => Interlocked.CompareExchange(ref this.modelStructureScreenAreas, null, null);
      set => Interlocked.Exchange(ref this.modelStructureScreenAreas, value);
    }

    private Dictionary<ModelTriangle, BoundingBox> triangleScreenAreasWithInterlocking
    {
      get => Interlocked.CompareExchange(ref this.triangleScreenAreas, null, null);
      set => Interlocked.Exchange(ref this.triangleScreenAreas, value);
    }

    private Dictionary<ModelTriangle, IEnumerable<Vector3>> triangleWorldVectorsWithInterlocking
    {
      get => Interlocked.CompareExchange(ref this.triangleWorldVectors, null, null);
      set => Interlocked.Exchange(ref this.triangleWorldVectors, value);
    }

    private Dictionary<MeasurablePoint, (Vector3 Pos, bool isCovered)> measurablePointScreenPositionsWithInterlocking
    {
      get => Interlocked.CompareExchange(ref this.measurablePointScreenPositions, null, null);
      set => Interlocked.Exchange(ref this.measurablePointScreenPositions, value);
    }

    /// <summary>
    /// Generates and propagates the intersection point in 3D coordinates (World) for a given screen position. The intersection point can be used for placing 3D models.
    /// </summary>
    /// <param name="screenPos">The intersection point for this screen coordinate is retrieved</param>
    private void doGeneratePoint(Vector3D screenPos)
    {
      if (!this.findIntersectionPointAndNormals(screenPos, out Vector3D newPosWorldCoordinates, out IEnumerable<Vector3D> normals, out ModelStructure structure))
      {
        // Null tells subscribers that no surface lies under the cursor, so they must handle a null
        // tuple.
        this.generatedPointChanged.OnNext(null);
        return;
      }
      this.generatedPointChanged.OnNext(new Tuple<Vector3D, IEnumerable<Vector3D>, string>(newPosWorldCoordinates, normals, structure.Name));
    }

    /// <summary>
    /// Calculates x/y/z coordinates for a given x/y/z window coordinate (z-position is the distance from camera).
    /// </summary>
    private bool findIntersectionPointAndNormals(Vector3D screenPosition, out Vector3D newPosWorldCoordinates, out IEnumerable<Vector3D> normals, out ModelStructure structure)
    {
      int hitsCount = 0;
      float distance = float.MaxValue;
      Ray ray = this.roomManager.ScreenWorldRay((float) screenPosition.X, (float) screenPosition.Y);
      structure = null;
      List<Vector3D> normalsList = new List<Vector3D>();
      Vector3D newPos = new Vector3D();
      Vector3 screenPos = screenPosition.ToVector3();
      // Flattened to match the Z = 0 screen boxes; the ray itself uses only X and Y.
      screenPos.Z = 0.0f;
      foreach (var modelStructure in modelStructures)
      {
        // If the point is not in the bounding box of the model structure, no triangle may be targeted
        if (BoundingBox.Contains(modelStructureScreenAreasWithInterlocking[modelStructure], screenPos) == ContainmentType.Disjoint)
          continue;
        foreach (var triangle in modelStructure.ModelTriangles)
        {
          if (BoundingBox.Contains(triangleScreenAreasWithInterlocking[triangle], screenPos) == ContainmentType.Disjoint)
            continue;
          var vectors = triangleWorldVectorsWithInterlocking[triangle].ToArray();
          if (Ray.Intersects(ray, vectors[0], vectors[1], vectors[2], out var thisDist))
          {
            hitsCount++;
            // Only a strictly nearer hit replaces the result, so on equal distances the structure
            // and triangle met first win.
            if (thisDist < distance)
            {
              distance = thisDist;
              normalsList.Clear();
              structure = modelStructure;
              // Hit point is the ray origin plus the direction scaled by the ray distance.
              newPos = (ray.Position + Vector3.Multiply(ray.Direction, distance)).ToVector3D();
              if (SnappingActive)
              {
                // Vertex snapping wins over edge snapping; both replace normalsList, leaving it
                // empty when nothing snaps.
                this.getSnappedPoint(screenPos, vectors, triangle, out Vector3? snappedPoint, out normalsList);
                if (snappedPoint.HasValue)
                {
                  newPos = snappedPoint.Value.ToVector3D();
                }
                else // Not snapped to the point -> Maybe snapped to the line
                {
                  // Receives the unsnapped hit point, which is projected onto the chosen edge
                  // line.
                  this.getSnappedEdge(screenPos, triangle, newPos, out Vector3D? snappedLinePoint, out normalsList);
                  if (snappedLinePoint.HasValue)
                  {
                    newPos = snappedLinePoint.Value;
                  }
                }
              }
            }
          }
          // For the nearest hit this adds the hit triangle's normal when snapping yielded no
          // normals, since the list was just cleared or replaced; once the list has entries, later
          // triangles add nothing.
          if (!normalsList.Any())
          {
            normalsList.Add(triangle.Normal);
          }
        }
      }

      normals = normalsList;

      newPosWorldCoordinates = newPos;
      // With no hit, the position is a default Vector3D and structure stays null.
      if (hitsCount == 0)
        return false;
      return true;
    }

    private void setUpBaseDictionary()
    {
      Dictionary<(ModelPoint, ModelPoint), IEnumerable<ModelTriangle>> tempEdgeDictionary = new Dictionary<(ModelPoint, ModelPoint), IEnumerable<ModelTriangle>>();
      foreach (var modelStructure in modelStructures)
      {
        var modelPointList = modelStructure.ModelPoints.ToList();
        // The corner locals read Item1 as the corner with min X, max Y, min Z and Item2 as the
        // opposite corner; the eight combinations below span the box.
        var modelVolume = modelPointList.Select(mp => mp.Position).ToArray().GetVolume();
        var volumeCorners = new List<Vector3D>();
        var minX = modelVolume.Item1.X;
        var maxY = modelVolume.Item1.Y;
        var minZ = modelVolume.Item1.Z;
        var maxX = modelVolume.Item2.X;
        var minY = modelVolume.Item2.Y;
        var maxZ = modelVolume.Item2.Z;
        volumeCorners.Add(modelVolume.Item1);
        volumeCorners.Add(new Vector3D(maxX,maxY,minZ));
        volumeCorners.Add(new Vector3D(maxX,maxY,maxZ));
        volumeCorners.Add(new Vector3D(minX,maxY,maxZ));
        volumeCorners.Add(new Vector3D(minX,minY,minZ));
        volumeCorners.Add(new Vector3D(maxX,minY,minZ));
        volumeCorners.Add(modelVolume.Item2);
        volumeCorners.Add(new Vector3D(minX,minY,maxZ));
        this.modelStructureVolumeCorners.Add(modelStructure, volumeCorners);
        foreach (var modelTriangle in modelStructure.ModelTriangles)
        {
          var vertex0 = modelPointList.ElementAt(modelTriangle.PointIndices[0]);
          var vertex1 = modelPointList.ElementAt(modelTriangle.PointIndices[1]);
          var vertex2 = modelPointList.ElementAt(modelTriangle.PointIndices[2]);
          this.triangleVertices.Add(modelTriangle, new []{vertex0, vertex1, vertex2});
          // A set, so a triangle with two identical vertices yields fewer distinct edges instead
          // of duplicates.
          HashSet<(ModelPoint,ModelPoint)> edges = new HashSet<(ModelPoint, ModelPoint)>();
          edges.Add(((vertex0, vertex1)));
          edges.Add(((vertex0, vertex2)));
          edges.Add(((vertex1, vertex2)));
          
          foreach (var edge in edges)
          {
            // Edges are treated as undirected: a triangle meeting (b, a) joins the entry first
            // stored as (a, b).
            var reverseEdge = ((edge.Item2, edge.Item1));
            if (tempEdgeDictionary.ContainsKey(edge))
            {
              // Converting to a set means the same triangle added twice is counted once.
              var edgeTriangles = tempEdgeDictionary[edge].ToHashSet();
              edgeTriangles.Add(modelTriangle);
              tempEdgeDictionary[edge] = edgeTriangles;
            }
            else if (tempEdgeDictionary.ContainsKey(reverseEdge))
            {
              var edgeTriangles = tempEdgeDictionary[reverseEdge].ToHashSet();
              edgeTriangles.Add(modelTriangle);
              tempEdgeDictionary[reverseEdge] = edgeTriangles;
            }
            else
            {
              var newList = new List<ModelTriangle> {modelTriangle};
              tempEdgeDictionary.Add(edge, newList);
            }
          }
        }
      }
      // Keeps edges with one triangle as boundary edges, edges shared by two triangles only when
      // their normals differ by more than ConstValues.AngleLineIsEdge, and drops edges with three
      // or more triangles.
      foreach (var kvp in tempEdgeDictionary)
      {
        var pointPair = kvp.Key;
        var triangleArray = kvp.Value.ToArray();
        if (triangleArray.Any() && triangleArray.Length <= 2)
        {
          if (triangleArray.Length == 1)
          {
            this.modelEdges.Add(pointPair, new List<Vector3D>{triangleArray[0].Normal});
          }
          else if (triangleArray.Length == 2)
          {
            var triangle1 = triangleArray[0];
            var triangle2 = triangleArray[1];
            // Vector3D.AngleBetween returns degrees, so the threshold is compared in degrees.
            if (Vector3D.AngleBetween(triangle1.Normal, triangle2.Normal) > ConstValues.AngleLineIsEdge)
            {
              this.modelEdges.Add(pointPair, new List<Vector3D>{triangleArray[0].Normal, triangleArray[1].Normal});
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds fresh dictionaries and publishes them only when complete, so readers never see a
    /// half-filled cache.
    /// </summary>
    private void updateScreenDictionaries()
    {
      var triangleScreenAreasToSet = new Dictionary<ModelTriangle, BoundingBox>();
      var modelStructureScreenAreasToSet = new Dictionary<ModelStructure, BoundingBox>();
      var triangleWorldVectorsToSet = new Dictionary<ModelTriangle, IEnumerable<Vector3>>();
      foreach (var modelStructure in modelStructures)
      {
        List<Vector3> boundingBoxPoints = new List<Vector3>();
        foreach (var vec in modelStructureVolumeCorners[modelStructure])
        {
          // The structure's screen box encloses the projections of the eight volume corners,
          // letting a whole structure be skipped with one box test.
          Vector3 worldCoordinates = roomManager.ProjectWorld(vec.ToVector3()); 
          worldCoordinates.Z = 0.0f;
          boundingBoxPoints.Add(worldCoordinates);
        }
        modelStructureScreenAreasToSet.Add(modelStructure, BoundingBox.FromPoints(boundingBoxPoints.ToArray()));
        foreach (var modelTriangle in modelStructure.ModelTriangles)
        {
          var vertex0 = modelStructure.ModelPoints.ElementAt(modelTriangle.PointIndices[0]);
          var vertex1 = modelStructure.ModelPoints.ElementAt(modelTriangle.PointIndices[1]);
          var vertex2 = modelStructure.ModelPoints.ElementAt(modelTriangle.PointIndices[2]);
          Vector3 vec0Position = vertex0.Position.ToVector3();
          Vector3 vec1Position = vertex1.Position.ToVector3();
          Vector3 vec2Position = vertex2.Position.ToVector3();
          Vector3 vec0screenPos = roomManager.ProjectWorld(vec0Position);
          Vector3 vec1screenPos = roomManager.ProjectWorld(vec1Position);
          Vector3 vec2screenPos = roomManager.ProjectWorld(vec2Position);
          vec0screenPos.Z = 0.0f;
          vec1screenPos.Z = 0.0f;
          vec2screenPos.Z = 0.0f;
          // The triangle's screen box is the 2D extent of its three projected vertices; a position
          // outside it cannot hit the triangle.
          triangleScreenAreasToSet.Add(modelTriangle, BoundingBox.FromPoints(new[] { vec0screenPos, vec1screenPos, vec2screenPos }));
          var vecArray = new []{ vec0Position, vec1Position, vec2Position };
          triangleWorldVectorsToSet.Add(modelTriangle, vecArray);
        }
      }
      // Each swap is atomic on its own, so a reader between swaps can mix generations; lookups
      // still succeed because every rebuild uses the same keys.
      this.modelStructureScreenAreasWithInterlocking = modelStructureScreenAreasToSet;
      this.triangleScreenAreasWithInterlocking = triangleScreenAreasToSet;
      this.triangleWorldVectorsWithInterlocking = triangleWorldVectorsToSet;
    }

    /// <summary>
    /// Snaps only when some vertex lies within ConstValues.SnappingPointScreenDistance of the
    /// mouse, then takes the nearest vertex, ties going to the lower index; otherwise returns null
    /// and an empty list.
    /// </summary>
    private void getSnappedPoint(Vector3 mousePos, IReadOnlyList<Vector3> triangleVerticesWorldCoord,
      ModelTriangle triangle, out Vector3? newPosWorldCoord, out List<Vector3D> normalsList)
    {
      var newNormalsList = new List<Vector3D>();
      Vector3? snappedPosition = null;
      var vertices = this.triangleVertices[triangle].ToArray();
      var v0 = vertices[0];
      var v1 = vertices[1];
      var v2 = vertices[2];
      
      Vector3 vec0screenPos = this.roomManager.ProjectWorld(triangleVerticesWorldCoord[0]);
      Vector3 vec1screenPos = this.roomManager.ProjectWorld(triangleVerticesWorldCoord[1]);
      Vector3 vec2screenPos = this.roomManager.ProjectWorld(triangleVerticesWorldCoord[2]);
      var distance0 = Vector3.Distance(mousePos, vec0screenPos);
      var distance1 = Vector3.Distance(mousePos, vec1screenPos);
      var distance2 = Vector3.Distance(mousePos, vec2screenPos);
      if (distance0 < ConstValues.SnappingPointScreenDistance || distance1 < ConstValues.SnappingPointScreenDistance || distance2 < ConstValues.SnappingPointScreenDistance)
      {
        // Example: distances 3, 8 and 2 with a threshold of 5 give distance0 <= distance1 but
        // distance0 > distance2, so vertex 2 is chosen.
        if (distance0 <= distance1)
        {
          if (distance0 <= distance2) 
          {
            snappedPosition = triangleVerticesWorldCoord[0];
            // The normals come from the vertex's normal references, rounded to four decimals.
            newNormalsList.AddRange(v0.NormalReferences.Select(reference => reference.Normal.Round(4)));
          } 
          else
          {
            snappedPosition = triangleVerticesWorldCoord[2];
            newNormalsList.AddRange(v2.NormalReferences.Select(reference => reference.Normal.Round(4)));
          }
        } 
        else if (distance1 <= distance2)
        {
          snappedPosition = triangleVerticesWorldCoord[1];
          newNormalsList.AddRange(v1.NormalReferences.Select(reference => reference.Normal.Round(4)));
        }
        else
        {
          snappedPosition = triangleVerticesWorldCoord[2];
          newNormalsList.AddRange(v2.NormalReferences.Select(reference => reference.Normal.Round(4)));
        }
      }

      newPosWorldCoord = snappedPosition;
      normalsList = newNormalsList;
    }

    /// <summary>
    /// Checks every snap edge that shares at least one vertex with the triangle and keeps the one
    /// nearest to the mouse on screen that is within ConstValues.SnappingLineScreenDistance.
    /// </summary>
    private void getSnappedEdge(Vector3 mousePos, ModelTriangle triangle, Vector3D currentModelIntersectionPoint, out Vector3D? snappedLinePoint,
      out List<Vector3D> normalsList)
    {
      float distanceToLine = float.MaxValue;
      Vector3D? snappedPosition = null;
      var newNormalsList = new List<Vector3D>();
      var edges = this.modelEdges.Keys;
      foreach (var edge in edges)
      {
        var point0 = edge.Item1;
        var point1 = edge.Item2;
        if (this.triangleVertices[triangle].Contains(point0) || this.triangleVertices[triangle].Contains(point1))
        {
          var p0 = this.roomManager.ProjectWorld(point0.Position.ToVector3());
          var p1 = this.roomManager.ProjectWorld(point1.Position.ToVector3());
          var a = p0;
          a.Z = 0.0f;
          Vector3 ap = p1 - p0;
          ap.Z = 0.0f;
          // Parameter of the mouse's foot point on the projected segment, e.g. p0 = (0,0), p1 =
          // (10,0), mouse = (4,3) gives 40 / 100 = 0.4, foot (4,0), distance 3; a zero-length
          // projected edge gives NaN, which fails the threshold test below.
          float correctionFactor =
            Vector3.Dot(ap, mousePos - a) / Vector3.Dot(ap, ap);
          // Skips edges whose foot point lies beyond either endpoint.
          if (correctionFactor < 0.0f || correctionFactor > 1.0f)
            continue;
          var disToLine = Vector3.Distance(a + Vector3.Multiply(ap, correctionFactor), mousePos);
          if (disToLine < ConstValues.SnappingLineScreenDistance && disToLine < distanceToLine)
          {
            distanceToLine = disToLine;
            var A = point0.Position;
            var diff = point1.Position - point0.Position;
            // Projects the unsnapped world hit point orthogonally onto the world line through the
            // edge; this parameter is not clamped to the segment.
            var newLength = Vector3D.DotProduct(diff, currentModelIntersectionPoint - A) / Vector3D.DotProduct(diff, diff);
            snappedPosition = A + Vector3D.Multiply(diff, newLength);
            // The key is looked up in its stored orientation because it comes from the Keys
            // enumeration.
            newNormalsList = this.modelEdges[(point0, point1)].ToList();
          }
        }
      }
      snappedLinePoint = snappedPosition;
      normalsList = newNormalsList;
    }

    private void scanMeasurablePoints(IEnumerable<MeasurablePoint> measurablePoints)
    {
      lock(this.scanLock)
      {
        var points = measurablePoints.ToList();
        // Built fresh and swapped in at the end; a point listed twice keeps the values from its
        // last occurrence.
        Dictionary<MeasurablePoint, (Vector3 Pos, bool isCovered)> positions = new Dictionary<MeasurablePoint, (Vector3, bool)>(points.Count);
        foreach (var point in points)
        {
          var pos = point.GetPosition().ToVector3();
          var posScreen = roomManager.ProjectWorld(pos);
          // Covered state is tested with the world position and with the projected position, whose
          // X and Y give the ray.
          positions[point] = (posScreen, this.isMeasurablePointCovered(pos, posScreen));
        }
        this.measurablePointScreenPositionsWithInterlocking = positions;
      }
    }

    /// <summary>
    /// Returns false when the ray through the point's screen position hits no model surface.
    /// </summary>
    private bool isMeasurablePointCovered(Vector3 pointWorldCoordinates, Vector3 pointScreenCoordinates)
    {
      if (this.DistanceToModelSurfaceInWorld(pointScreenCoordinates, out var mouseIntersectionPositionInWorld, out var minDistance))
      {
        var distanceToPoint = Vector3.Distance(mouseIntersectionPositionInWorld.ToVector3(), pointWorldCoordinates);
        // Uncovered, if the sensor distance is smaller than 1cm of the target surface.
        if (distanceToPoint > minDistance + 0.01)
        {
          return true;
        }
      }
      return false;
    }
  }
}
