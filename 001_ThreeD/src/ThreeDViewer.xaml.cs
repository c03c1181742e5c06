/*
 * Hosts a Helix 3D viewport that shows one or more IGrid3d surfaces with a generated XY reference
 * grid, and turns mouse gestures into camera orbit, look-around, tilt, zoom and
 * vertical-exaggeration changes. Each gesture is measured from the press position and applied to
 * the stored _cameraPosition and _lookAtPosition. Mouse moves publish live values through the
 * CameraPosition and CameraLookDirection dependency properties, and only the release stores them.
 * Setting Grid or calling AddGrids clears the scene, recomputes the extent, rebuilds the reference
 * grid and resets the camera. It then adds the grid models with a downsample factor taken from the
 * total triangle count. Hit tests map screen points back to world coordinates by adding
 * SceneOrigin, and GetViewImage crops a window screenshot down to the viewport.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using HelixToolkit.Wpf;
using MapLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using CroppedBitmap = System.Windows.Media.Imaging.CroppedBitmap;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using PerspectiveCamera = System.Windows.Media.Media3D.PerspectiveCamera;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Window = System.Windows.Window;

namespace ThreeD
{
    /// <summary>
    /// Interaction logic for ThreeDViewer.xaml
    /// </summary>
    public partial class ThreeDViewer : UserControl
    {
        #region Public Enums

        /// <summary>
        /// Selects which camera onCameraChanged puts in the viewport: Perspective is the camera the
        /// viewport had at construction, Orthographic is the one built in the constructor.
        /// </summary>
        public enum CameraTypes { Perspective, Orthographic }

        /// <summary>
        /// GetInfo is the idle state, in which mouse moves only hit-test. A left press enters one
        /// of the other modes according to the modifier keys, and the release returns to GetInfo.
        /// </summary>
        public enum InteractionMode { GetInfo, RotateCamera, ScaleZ, RotateViewDirection, TiltUpDown }

        #endregion

        #region Constants

        private const bool MOVE_CENTER_OF_ROTATION_IN_XY_PLANE_ONLY = false;

        private static readonly System.Windows.Media.Color XY_GRID_PLANE_COLOR = System.Windows.Media.Color.FromArgb(255, 128, 128, 128);
        private static readonly System.Windows.Media.Color XY_GRID_PLANE_BACKGROUND_COLOR = System.Windows.Media.Color.FromArgb(80, 255, 255, 255);
        private static readonly System.Windows.Media.Color CENTER_LINES_COLOR = System.Windows.Media.Color.FromArgb(255, 255, 0, 0);

        /// <summary>
        /// Colour shown under textures while non-draped areas are visible;
        /// showHideNonDrapedModelsAreas switches between this and fully transparent.
        /// </summary>
        private static readonly System.Windows.Media.Color DEFAULT_COLOR_UNDER_OVERLAY = Grid3d.DEFAULT_COLOR_UNDER_TEXTURE;

        /// <summary>
        /// Each reference grid model is named with this prefix plus its index, so the names run
        /// ReferenceGrid0, ReferenceGrid1 and so on.
        /// </summary>
        private const string REFERENCE_GRID_NAME_PREFIX = "ReferenceGrid";

        /// <summary>
        /// Z is the vertical axis for azimuth (theta) turns. X, turned by the current theta around
        /// Z, becomes the horizontal axis for elevation (phi) turns.
        /// </summary>
        private static readonly System.Windows.Media.Media3D.Vector3D XAXIS = new System.Windows.Media.Media3D.Vector3D(1, 0, 0);
        private static readonly System.Windows.Media.Media3D.Vector3D ZAXIS = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);

        private const double START_THETA = 0;
        private const double START_PHI = -45; // downward... -90 is looking straight down at target

        #endregion


        #region Fields

        /// <summary>
        /// Position of the left-button press. It is not updated while dragging, so each move
        /// measures the total offset since the press and recomputes the result from the drag-start
        /// state instead of adding increments.
        /// </summary>
        private Point _previousMousePosition;
        private InteractionMode _interactionMode;
        /// <summary>
        /// Unit vector from the camera toward the point it looks at. Every rotate and pan step
        /// rewrites it, and zoomInOut moves the camera along it.
        /// </summary>
        private Vector3D _cameraViewDirection;
        /// <summary>
        /// Camera angles around the look-at point, and look-at angles as seen from the camera.
        /// getThetaPhi captures both pairs at each press, and the drag deltas are added to these
        /// bases.
        /// </summary>
        private double _previousCameraTheta;
        private double _previousCameraPhi;
        private double _previousLookAtTheta;
        private double _previousLookAtPhi;
        /// <summary>
        /// Bounding box of the grids in scene coordinates. It drives the camera distance, the zoom
        /// step, the reference grid size and the pan range.
        /// </summary>
        private Extent3d _extent = new Extent3d();
        /// <summary>
        /// Stored camera and look-at positions. During a drag the dependency properties carry the
        /// live values; these fields change only when a gesture ends or a zoom moves the camera.
        /// </summary>
        private Point3D _cameraPosition = new Point3D(0, 0, 0);
        private Point3D _lookAtPosition = new Point3D(0, 0, 0);
        private double _distanceFromTarget;
        /// <summary>
        /// The last model returned by Utility3D.CreateXYLineGrid, used as the center-of-rotation
        /// lines. It is hidden by setting its material to null and shown by restoring
        /// _centerLinesMaterial.
        /// </summary>
        private GeometryModel3D? _centerOfRotationLinesModel;
        private double _referenceLinesWidth;
        private double _referenceLetterSize;
        /// <summary>
        /// Bounds of the drawn grid lines, returned through out parameters by CreateXYLineGrid;
        /// GridLinesExtent and the center lines read them.
        /// </summary>
        private double _gridMinX;
        private double _gridMaxX;
        private double _gridMinY;
        private double _gridMaxY;
        private Material? _centerLinesMaterial;
        /// <summary>
        /// Offset added to scene coordinates to give world coordinates in hit results and in
        /// GridLinesExtent; the setter also pushes it into each grid.
        /// </summary>
        private Point _sceneOrigin = new Point(0, 0);
        private Color _colorUnderOverlay = DEFAULT_COLOR_UNDER_OVERLAY;
        /// <summary>
        /// Models added by addReferencePlane, kept so that removeReferencePlane can take exactly
        /// those out of model3dGroup.
        /// </summary>
        private readonly List<GeometryModel3D> _referencePlaneModels = [];
        /// <summary>
        /// Offset of the viewport inside the captured window bitmap, in pixels, written by
        /// GetViewImage.
        /// </summary>
        private double _viewportOffsetX;
        private double _viewportOffsetY;
        /// <summary>
        /// Cache for the _parentWindow lookup.
        /// </summary>
        private Window? _parentWindow_;
        /// <summary>
        /// Downsample factor from the last addToScene. AddToScene reuses it, so it stays 0 until a
        /// set of grids has been added.
        /// </summary>
        private int _sceneDownsampleFactor = 0;
        public List<IGrid3d> Grids { get; } = [];

        /// <summary>
        /// _3dCamera is the perspective camera the viewport had at construction. _2dCamera gets its
        /// position, direction, up vector and width through bindings to this control's dependency
        /// properties.
        /// </summary>
        private readonly PerspectiveCamera _3dCamera;
        private readonly OrthographicCamera _2dCamera;
        /// <summary>
        /// Width over height when the control loaded. ResetCamera compares the current ratio with
        /// it; 0 means no ratio was recorded.
        /// </summary>
        private double _initialWindowAspectRatio;

        #endregion

        public ThreeDViewer()
        {
            InitializeComponent();

            _3dCamera = this.viewport3d.Camera as PerspectiveCamera;
            _2dCamera = new OrthographicCamera();

            // The orthographic camera follows CameraPosition, CameraLookDirection,
            // CameraUpDirection and CameraViewWidth, so the rotate and zoom code that writes those
            // properties also drives it while it is active.
            BindingOperations.SetBinding(_2dCamera, OrthographicCamera.PositionProperty, new Binding("CameraPosition") { Source = this });
            BindingOperations.SetBinding(_2dCamera, OrthographicCamera.LookDirectionProperty, new Binding("CameraLookDirection") { Source = this });
            BindingOperations.SetBinding(_2dCamera, OrthographicCamera.UpDirectionProperty, new Binding("CameraUpDirection") { Source = this });
            BindingOperations.SetBinding(_2dCamera, OrthographicCamera.WidthProperty, new Binding("CameraViewWidth") { Source = this });

            this.Loaded += onLoaded;
            _interactionMode = InteractionMode.GetInfo;

            // Starting view: one unit on the -Y side of the origin, looking along +Y with Z up.
            // ResetCamera replaces it once a grid is set.
            this.CameraPosition = new Point3D(0, -1, 0);
            this.CameraLookDirection = new Vector3D(0, 1, 0);
            this.CameraUpDirection = new Vector3D(0, 0, 1);
            this.CameraViewWidth = 100;

            // Mouse input comes from borderEventSource rather than the viewport. The same element
            // is captured during drags and checked for capture on move and release.
            this.MouseEventSource = borderEventSource;
            this.MouseEventSource.MouseDown += onMouseDown;
            this.MouseEventSource.MouseMove += onMouseMove;
            this.MouseEventSource.MouseUp += onMouseUp;
            this.MouseEventSource.MouseWheel += onMouseWheel;

            this.ZScale = 1;
        }

        private void onLoaded(object sender, RoutedEventArgs args)
        {
            // The zero-height check avoids a division by zero. In that case the ratio stays 0 and
            // ResetCamera ignores aspect changes.
            if (this.ActualHeight > 0)
            {
                _initialWindowAspectRatio = ActualWidth / ActualHeight;
            }
        }

        private void onMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (!this.MouseInteractionIsEnabled) return;

            if (args.ChangedButton == MouseButton.Right)
            {
                // Set the "Center of View" to the point under the cursor
                Point3D? centerPoint = Get3dPoint(args.GetPosition(this));
                // A null result means the press hit no grid surface, so the view stays as it is.
                if (centerPoint != null)
                {
                    Point3D center = centerPoint.Value;
                    // Get3dPoint returns world XY and the grid's original Z. The center goes back
                    // to scene space by subtracting SceneOrigin and taking the scene-space Z of
                    // the hit from _rayHitSceneZ.
                    Point3D adjustedCenter = new Point3D(center.X - _sceneOrigin.X, center.Y - _sceneOrigin.Y, _rayHitSceneZ);
                    centerView(adjustedCenter);
                }
            }
            else if (args.ChangedButton == MouseButton.Left)
            {
                // Start DRAGGING to set camera angle or rotate or zoom

                bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                bool altDown = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

                // With Ctrl held and ZScaleIsEnabled false, the mode stays GetInfo but the mouse
                // is still captured below. Moves then only hit-test, and the release just frees
                // the capture.
                if (ctrlDown)
                {
                    if (ZScaleIsEnabled)
                    {
                        _interactionMode = InteractionMode.ScaleZ;
                    }
                }
                else
                {
                    // Center of rotation: start by showing current center of rotation and ground plane rough model
                    if (shiftDown)
                    {
                        _interactionMode = InteractionMode.RotateViewDirection;
                        // The center lines already sit at the look-at point, so update is false.
                        // The rough models keep redraws light during the drag and are swapped back
                        // on release.
                        showCenterOfRotationLines(_lookAtPosition, update: false);
                        showRoughModels(rough: true);
                    }
                    else if (altDown)
                    {
                        _interactionMode = InteractionMode.TiltUpDown;
                        showCenterOfRotationLines(_lookAtPosition, update: false);
                        showRoughModels(rough: true);
                    }
                    else
                    {
                        _interactionMode = InteractionMode.RotateCamera;
                        showCenterOfRotationLines(_lookAtPosition, update: false);

                        showRoughModels(rough: true);
                    }
                }

                // Record the drag start. The press position and both pairs of angles are the base
                // that every later move is measured against.
                _previousMousePosition = args.GetPosition(this);

                // Camera angles are measured around the look-at point; look-at angles are measured
                // from the camera toward the look-at point.
                getThetaPhi(_cameraPosition, _lookAtPosition, out _previousCameraTheta, out _previousCameraPhi);
                getThetaPhi(_lookAtPosition, _cameraPosition, out _previousLookAtTheta, out _previousLookAtPhi);

                // Capture keeps move and up events coming to borderEventSource after the pointer
                // leaves it. A capture already held elsewhere is left alone.
                if (Mouse.Captured == null)
                {
                    Mouse.Capture(MouseEventSource, CaptureMode.Element);
                }
            }
        }

        private void onMouseMove(object sender, MouseEventArgs args)
        {
            if (!this.MouseInteractionIsEnabled) return;

            if (_interactionMode == InteractionMode.GetInfo)
            {
                // The returned point is not used here. What keeps hover info current is Get3dPoint
                // setting RayHitPoint when it hits a grid.
                Point3D? pt = Get3dPoint(args.GetPosition(this));

            }
            else if (MouseEventSource.IsMouseCaptured)
            {
                // These calls pass dragEnded false, so only the live camera properties change and
                // the stored positions keep their drag-start values.
                switch (_interactionMode)
                {
                    case InteractionMode.RotateCamera:
                        rotateCamera(args.GetPosition(this), dragEnded: false);
                        break;
                    case InteractionMode.ScaleZ:
                        scaleZ(args.GetPosition(this), dragEnded: false);
                        break;
                    case InteractionMode.RotateViewDirection:
                        rotateLookAtPosition(args.GetPosition(this), dragEnded: false);
                        break;
                    case InteractionMode.TiltUpDown:
                        rotateLookAtPosition(args.GetPosition(this), dragEnded: false, tiltUpDownOnly: true);
                        break;
                }
            }
        }

        private void onMouseUp(object sender, MouseButtonEventArgs args)
        {
            if (!this.MouseInteractionIsEnabled) return;

            if (args.ChangedButton == MouseButton.Left && MouseEventSource.IsMouseCaptured)
            {
                // The capture is released first. The final position is then applied with dragEnded
                // true, which stores it in the fields.
                Mouse.Capture(MouseEventSource, CaptureMode.None);

                switch (_interactionMode)
                {
                    case InteractionMode.RotateCamera:
                        rotateCamera(args.GetPosition(this), dragEnded: true);
                        showRoughModels(rough: false);
                        break;
                    case InteractionMode.ScaleZ:
                        scaleZ(args.GetPosition(this), dragEnded: true);
                        break;
                    case InteractionMode.RotateViewDirection:
                        rotateLookAtPosition(args.GetPosition(this), dragEnded: true);
                        showRoughModels(rough: false);
                        break;
                    case InteractionMode.TiltUpDown:
                        rotateLookAtPosition(args.GetPosition(this), dragEnded: true, tiltUpDownOnly: true);
                        showRoughModels(rough: false);
                        break;
                }

                // Every finished drag hides the center lines and returns to the idle mode,
                // including a ScaleZ drag that never showed them.
                hideCenterOfRotationLines();
                _interactionMode = InteractionMode.GetInfo;
            }
        }

        private void onMouseWheel(object sender, MouseWheelEventArgs args)
        {
            if (!this.MouseInteractionIsEnabled) return;

            bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            if (ctrlDown)
            {
                if (args.Delta != 0)
                {
                    // Each notch multiplies the current ZScale by 1.1 or 0.9 and stores it at
                    // once; for example 2.0 becomes 2.2 or 1.8. Only the sign of Delta matters.
                    double scaleFactor = (args.Delta > 0) ? 1.1 : 0.9;
                    scaleZ(scaleFactor, true);
                }
            }
            else
            {
                // Zoom moves one fixed step per event whatever the size of Delta: forward toward
                // the look-at point or back away from it.
                if (args.Delta > 0)
                {
                    zoomInOut(1.0);
                }
                else if (args.Delta < 0)
                {
                    zoomInOut(-1.0);
                }
            }
        }

        private Window? _parentWindow
        {
            get
            {
                // Walks up the visual tree to the nearest Window and caches it. If no Window is
                // found the cache stays null and the walk runs again on the next call.
                if (_parentWindow_ == null)
                {
                    DependencyObject? parent = VisualTreeHelper.GetParent(this);

                    while (parent is not null)
                    {
                        if (parent is Window)
                        { break; }
                        parent = VisualTreeHelper.GetParent(parent);
                    }

                    _parentWindow_ = parent as Window;
                }
                return _parentWindow_;
            }
        }

        // 
        // Properties
        //
        private double _averageSceneSize
        {
            get
            {
                // Mean of the X and Y extent sizes, ignoring Z; for example 3000 by 1500 gives
                // 2250.
                return (_extent.SizeX + _extent.SizeY) / 2;
            }
        }

        public Extent3d Extent
        {
            get
            {
                // Returns a new Extent3d built from the stored one instead of the field itself.
                return new Extent3d(_extent);
            }
        }

        public Rect GridLinesExtent
        {
            get
            {
                // Grid line bounds in world coordinates, found by adding SceneOrigin. For example,
                // lines from -500 to 1500 in X with origin X 10000 give X 9500 and width 2000.
                return new Rect(_sceneOrigin.X + _gridMinX, _sceneOrigin.Y + _gridMinY,
                    _gridMaxX - _gridMinX, _gridMaxY - _gridMinY);
            }
        }

        /// <summary>
        /// Spacing between reference grid lines, set by addReferencePlane from GridSpacingOverride
        /// or from the default size.
        /// </summary>
        public double GridLinesSpacing { get; private set; }


        /// <summary>
        /// Move the camera along the view direction axis.
        /// </summary>
        /// <param name="wheelStep">Positive or negative value indicating the direction and strength of the trigger.</param>
        private void zoomInOut(double wheelStep)
        {
            // The step is a fifteenth of the average scene size, signed by wheelStep. An average
            // of 2250 gives 150 units toward the target per notch, or -150 away from it.
            double averageSize = _averageSceneSize;

            double cameraStep = wheelStep * (averageSize / 15); // 15 found by experimentation on a fairly big scene. Probably will not be perfect on a wide range of small and large scene sizes. 

            double dx = _cameraPosition.X - _lookAtPosition.X;
            double dy = _cameraPosition.Y - _lookAtPosition.Y;
            double dz = _cameraPosition.Z - _lookAtPosition.Z;
            double distanceFromTarget = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // With a negative step this test is never true, so zooming out is not limited here.
            // Zooming in stops once the camera is within two steps, for example under 300 units
            // for a step of 150.
            if (distanceFromTarget < 2 * cameraStep)
            {
                return; // camera is already really close to lookAt position, just return
            }

            // _cameraViewDirection has unit length, so dist equals the absolute step. This second
            // check refuses a step that would reach or pass the look-at point.
            dx = cameraStep * _cameraViewDirection.X;
            dy = cameraStep * _cameraViewDirection.Y;
            dz = cameraStep * _cameraViewDirection.Z;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            if (dist >= distanceFromTarget)
            {
                return; // step is too big, just return
            }

            // The stored position is moved directly. rotateCamera with zero angles then publishes
            // CameraPosition and CameraLookDirection again from it.
            _cameraPosition.X += dx;
            _cameraPosition.Y += dy; ;
            _cameraPosition.Z += dz;

            rotateCamera(0, 0, dragEnded: false);
        }



        /// <summary>
        /// The element whose mouse events drive the camera; the constructor sets it to
        /// borderEventSource.
        /// </summary>
        public UIElement MouseEventSource { get; }

        public HelixViewport3D Viewport { get { return viewport3d; } }

        /// <summary>
        /// Whichever camera the viewport holds at the moment, so the result changes when CameraType
        /// switches.
        /// </summary>
        public ProjectionCamera Camera { get { return viewport3d.Camera; } }

        #region CameraType (DependencyProperty)

        /// <summary>
        /// Changing CameraType swaps the viewport camera through onCameraChanged.
        /// </summary>
        public static readonly DependencyProperty CameraTypeProperty =
            DependencyProperty.Register("CameraType", typeof(CameraTypes), typeof(ThreeDViewer),
                new PropertyMetadata(CameraTypes.Perspective, new PropertyChangedCallback(cameraTypeChangedCallback)));

        public CameraTypes CameraType
        {
            get { return (CameraTypes)GetValue(CameraTypeProperty); }
            set { SetValue(CameraTypeProperty, value); }
        }

        private static void cameraTypeChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ThreeDViewer owner = (ThreeDViewer)obj;
            owner.onCameraChanged((CameraTypes)e.NewValue);
        }

        #endregion

        #region CameraPosition (DependencyProperty)

        /// <summary>
        /// Live camera position. Rotate and zoom steps write it on every move, and the orthographic
        /// camera is bound to it.
        /// </summary>
        public static readonly DependencyProperty CameraPositionProperty =
            DependencyProperty.Register("CameraPosition", typeof(Point3D), typeof(ThreeDViewer),
                new PropertyMetadata(null));

        public Point3D CameraPosition
        {
            get { return (Point3D)GetValue(CameraPositionProperty); }
            set { SetValue(CameraPositionProperty, value); }
        }

        #endregion

        #region CameraLookDirection (DependencyProperty)

        /// <summary>
        /// Live look direction, the unit vector from the camera to the look-at point, written
        /// together with CameraPosition.
        /// </summary>
        public static readonly DependencyProperty CameraLookDirectionProperty =
            DependencyProperty.Register("CameraLookDirection", typeof(Vector3D), typeof(ThreeDViewer),
                new PropertyMetadata(null));

        public Vector3D CameraLookDirection
        {
            get { return (Vector3D)GetValue(CameraLookDirectionProperty); }
            set { SetValue(CameraLookDirectionProperty, value); }
        }

        #endregion

        #region CameraUpDirection (DependencyProperty)

        /// <summary>
        /// Up vector bound into the orthographic camera. The constructor sets it to +Z, and the
        /// rotation code in this class does not change it.
        /// </summary>
        public static readonly DependencyProperty CameraUpDirectionProperty =
            DependencyProperty.Register("CameraUpDirection", typeof(Vector3D), typeof(ThreeDViewer),
                new PropertyMetadata(null));

        public Vector3D CameraUpDirection
        {
            get { return (Vector3D)GetValue(CameraUpDirectionProperty); }
            set { SetValue(CameraUpDirectionProperty, value); }
        }

        #endregion

        #region CameraViewWidth (DependencyProperty)

        /// <summary>
        /// Width of the area the orthographic camera sees; the perspective camera has no such
        /// setting.
        /// </summary>
        public static readonly DependencyProperty CameraViewWidthProperty =
            DependencyProperty.Register("CameraViewWidth", typeof(double), typeof(ThreeDViewer),
                new PropertyMetadata(100.0));

        public double CameraViewWidth
        {
            get { return (double)GetValue(CameraViewWidthProperty); }
            set { SetValue(CameraViewWidthProperty, value); }
        }

        #endregion

        #region RayHitPoint (DependencyProperty)

        /// <summary>
        /// Last grid point that Get3dPoint hit, in world XY and original Z. A miss does not clear
        /// it.
        /// </summary>
        public static readonly DependencyProperty RayHitPointProperty =
            DependencyProperty.Register("RayHitPoint", typeof(Point3D), typeof(ThreeDViewer),
                new PropertyMetadata(null));

        public Point3D RayHitPoint
        {
            get { return (Point3D)GetValue(RayHitPointProperty); }
            set { SetValue(RayHitPointProperty, value); }
        }

        #endregion

        #region ReferenceGridIsVisible (DependencyProperty)

        /// <summary>
        /// Toggling this adds or removes the reference grid models at once. Grid, AddGrids and
        /// ResetExtent also check it before rebuilding.
        /// </summary>
        public static readonly DependencyProperty ReferenceGridIsVisibleProperty =
            DependencyProperty.Register("ReferenceGridIsVisible", typeof(bool), typeof(ThreeDViewer),
                new PropertyMetadata(true, new PropertyChangedCallback(onReferenceGridIsVisiblePropertyChangedCallback)));

        public bool ReferenceGridIsVisible
        {
            get { return (bool)GetValue(ReferenceGridIsVisibleProperty); }
            set { SetValue(ReferenceGridIsVisibleProperty, value); }
        }

        private static void onReferenceGridIsVisiblePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ThreeDViewer owner = (ThreeDViewer)obj;
            bool isVisible = (bool)e.NewValue;
            if (isVisible)
            {
                owner.addReferencePlane();
            }
            else
            {
                owner.removeReferencePlane();
            }
        }

        #endregion

        #region ReferenceGridLines3d (DependencyProperty)

        /// <summary>
        /// Passed to CreateXYLineGrid as doubleSided and to UpdateCenterLines. It has no callback,
        /// so a change shows only when the reference grid or the center lines are rebuilt.
        /// </summary>
        public static readonly DependencyProperty ReferenceGridLines3dProperty =
            DependencyProperty.Register("ReferenceGridLines3d", typeof(bool), typeof(ThreeDViewer),
                new PropertyMetadata(true));

        public bool ReferenceGridLines3d
        {
            get { return (bool)GetValue(ReferenceGridLines3dProperty); }
            set { SetValue(ReferenceGridLines3dProperty, value); }
        }

        #endregion

        #region ReferenceGridLinesColor

        /// <summary>
        /// Read only when the reference grid is built.
        /// </summary>
        public static readonly DependencyProperty ReferenceGridLinesColorProperty =
            DependencyProperty.Register("ReferenceGridLinesColor", typeof(Color), typeof(ThreeDViewer),
                new PropertyMetadata(XY_GRID_PLANE_COLOR));

        public Color ReferenceGridLinesColor
        {
            get { return (Color)GetValue(ReferenceGridLinesColorProperty); }
            set { SetValue(ReferenceGridLinesColorProperty, value); }
        }

        #endregion

        #region ReferenceGridTextColor

        public static readonly DependencyProperty ReferenceGridTextColorProperty =
            DependencyProperty.Register("ReferenceGridTextColor", typeof(Color), typeof(ThreeDViewer),
                new PropertyMetadata(Colors.Black));

        public Color ReferenceGridTextColor
        {
            get { return (Color)GetValue(ReferenceGridTextColorProperty); }
            set { SetValue(ReferenceGridTextColorProperty, value); }
        }

        #endregion

        #region GridSpacingOverrideProperty

        /// <summary>
        /// Optional fixed spacing for the reference grid lines; when it is null the spacing comes
        /// from RasterMorphs.GetDefaultGridSize.
        /// </summary>
        public static readonly DependencyProperty GridSpacingOverrideProperty =
            DependencyProperty.Register("GridSpacingOverride", typeof(double?), typeof(ThreeDViewer));

        public double? GridSpacingOverride
        {
            get { return (double?)GetValue(GridSpacingOverrideProperty); }
            // The CLR setter stores null for null or 0 and the absolute value otherwise; for
            // example -25 is stored as 25. Bindings and SetValue skip this setter, so
            // addReferencePlane checks for 0 and applies Math.Abs again.
            set { SetValue(GridSpacingOverrideProperty, (value == null || value == 0) ? null : Math.Abs(value.Value)); }
        }

        #endregion

        #region NonDrapedModelsAreasAreVisible (DependencyProperty)

        /// <summary>
        /// Switching this sets ColorUnderTexture on every grid to either the default colour or
        /// fully transparent.
        /// </summary>
        public static readonly DependencyProperty NonDrapedModelsAreasAreVisibleProperty =
            DependencyProperty.Register("NonDrapedModelsAreasAreVisible", typeof(bool), typeof(ThreeDViewer),
                new PropertyMetadata(true, new PropertyChangedCallback(onNonDrapedModelsAreasAreVisiblePropertyChangedCallback)));

        public bool NonDrapedModelsAreasAreVisible
        {
            get { return (bool)GetValue(NonDrapedModelsAreasAreVisibleProperty); }
            set { SetValue(NonDrapedModelsAreasAreVisibleProperty, value); }
        }

        private static void onNonDrapedModelsAreasAreVisiblePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            bool shouldShow = (bool)e.NewValue;
            ThreeDViewer owner = (ThreeDViewer)obj;
            owner.showHideNonDrapedModelsAreas(shouldShow);
        }

        #endregion

        #region ZScale (DependencyProperty)

        /// <summary>
        /// Vertical exaggeration factor. applyZScale pushes each change to all grids and to
        /// sunlightScale's ScaleZ.
        /// </summary>
        public static readonly DependencyProperty ZScaleProperty =
            DependencyProperty.Register("ZScale", typeof(double), typeof(ThreeDViewer),
                new PropertyMetadata(1.0, new PropertyChangedCallback(onZScalePropertyChangedCallback)));

        public double ZScale
        {
            get { return (double)GetValue(ZScaleProperty); }
            set { SetValue(ZScaleProperty, value); }
        }

        private static void onZScalePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ThreeDViewer owner = (ThreeDViewer)obj;
            owner.applyZScale((double)e.NewValue);
        }

        #endregion

        #region ModelName (DependencyProperty)

        /// <summary>
        /// Attached name tag for models. Reference grid models get ReferenceGrid plus an index,
        /// flat planes get GroundPlane unless a name is given, and AddModel sets it when a name is
        /// passed.
        /// </summary>
        public static readonly DependencyProperty ModelNameProperty =
            DependencyProperty.RegisterAttached("ModelName", typeof(string), typeof(GeometryModel3D), new PropertyMetadata(null));

        public static void SetModelName(DependencyObject element, string value)
        {
            element.SetValue(ModelNameProperty, value);
        }

        public static string GetModelName(DependencyObject element)
        {
            return (string)element.GetValue(ModelNameProperty);
        }

        #endregion

        #region ModelHiddenMaterial (DependencyProperty)

        /// <summary>
        /// Attached material value stored on a model through the pair of accessors below.
        /// </summary>
        public static readonly DependencyProperty ModelHiddenMaterialProperty =
            DependencyProperty.RegisterAttached("ModelHiddenMaterial", typeof(Material), typeof(GeometryModel3D), new PropertyMetadata(null));

        public static void SetModelHiddenMaterial(DependencyObject element, Material value)
        {
            element.SetValue(ModelHiddenMaterialProperty, value);
        }

        public static Material GetModelHiddenMaterial(DependencyObject element)
        {
            return (Material)element.GetValue(ModelHiddenMaterialProperty);
        }

        #endregion

        #region MouseInteractionIsEnabled (DependencyProperty)

        /// <summary>
        /// When false, all four mouse handlers return at once.
        /// </summary>
        public static readonly DependencyProperty MouseInteractionIsEnabledProperty =
            DependencyProperty.Register("MouseInteractionIsEnabled", typeof(bool), typeof(ThreeDViewer),
                new PropertyMetadata(true));

        public bool MouseInteractionIsEnabled
        {
            get { return (bool)GetValue(MouseInteractionIsEnabledProperty); }
            set { SetValue(MouseInteractionIsEnabledProperty, value); }
        }

        #endregion

        #region ZScaleIsEnabled (DependencyProperty)

        /// <summary>
        /// When false, a Ctrl-drag no longer enters ScaleZ; Ctrl with the wheel still changes
        /// ZScale.
        /// </summary>
        public static readonly DependencyProperty ZScaleIsEnabledProperty =
            DependencyProperty.Register("ZScaleIsEnabled", typeof(bool), typeof(ThreeDViewer),
                new PropertyMetadata(true));

        public bool ZScaleIsEnabled
        {
            get { return (bool)GetValue(ZScaleIsEnabledProperty); }
            set { SetValue(ZScaleIsEnabledProperty, value); }
        }

        #endregion

        public IGrid3d? Grid
        {
            get
            {
                // The first grid, or null when no grid is loaded.
                if (Grids.Count > 0) { return Grids[0]; }
                return null;
            }
            set
            {
                // Replaces the whole scene with this single grid. ClearScene empties the list and
                // model3dGroup, including any reference grid and any models added separately.
                ClearScene();
                Grids.Clear();

                //  Assume this is being set for the first time after calling ClearScene(), so expect the Grids list to be empty
                Grids.Add(value);

                //  The scene extent is the extent of the first grid because we are assuming there is just one grid: value
                _extent = value.Extent;

                // The extent must be set before the reference grid and the camera are rebuilt,
                // because both read it. Grid models are added last, and addToScene takes its
                // downsample factor from the triangle count of Grids, which already holds value.
                if (ReferenceGridIsVisible) { addReferencePlane(); }

                ResetCamera();
                addToScene(Grids);
            }
        }

        public Point SceneOrigin
        {
            get { return _sceneOrigin; }
            set 
            {
                _sceneOrigin = value;
                // Only the grids already in Grids receive the new origin; AddToScene does not pass
                // it on to grids added later.
                foreach (IGrid3d grid in Grids) { grid.SceneOrigin = _sceneOrigin; }
            }
        }

        public Color ColorUnderTexture
        {
            get { return _colorUnderOverlay; }
            set
            {
                _colorUnderOverlay = value;
                // Only the grids already in the list receive the colour.
                foreach (IGrid3d grid in Grids) { grid.ColorUnderTexture = _colorUnderOverlay; }
            }
        }

        public int TriangleCount
        {
            get
            {
                int count = 0;
                // Sum over all grids; calcDownsampleFactor picks its factor from this total.
                foreach (IGrid3d grid in Grids) { count += grid.TriangleCount; }
                return count;
            }
        }

        // Sets a set of grids. Use this like Grid = value above; client should dispose of the Grids set and remove reference before calling this.
        public void AddGrids(IEnumerable<IGrid3d> grids)
        {
            // Same order as the Grid setter: clear the scene, add the grids, and build the extent
            // by including each grid's extent in an empty one. Then rebuild the reference grid,
            // reset the camera and add the models. grids is enumerated three times: by AddRange,
            // by the extent loop and by addToScene.
            ClearScene();
            Grids.AddRange(grids);

            _extent = new Extent3d();
            foreach (IGrid3d grid in grids)
            {
                _extent.Include(grid.Extent);
            }

            if (ReferenceGridIsVisible) { addReferencePlane(); }

            ResetCamera();
            addToScene(grids);
        }

        public void ResetExtent()
        {
            // Recomputes the extent from the grids now in Grids and rebuilds the reference grid
            // around it, without moving the camera.
            removeReferencePlane();

            _extent = new Extent3d();
            foreach (IGrid3d grid in Grids)
            {
                _extent.Include(grid.Extent);
            }

            if (ReferenceGridIsVisible) { addReferencePlane(); }
        }

        public void RemoveGrid(IGrid3d grid)
        {
            // Only the grid's model and its list entry are removed. The extent and the reference
            // grid keep the old size until ResetExtent runs.
            model3dGroup.Children.Remove(grid.Model);
            Grids.Remove(grid);
        }

        private void rotateCamera(Point currentMousePosition, bool dragEnded)
        {
            // No movement since the press means there is nothing to apply.
            if (currentMousePosition == _previousMousePosition) { return; }

            double gestureBrirorenOfWindowX = (currentMousePosition.X - _previousMousePosition.X) / ActualWidth;
            double gestureBrirorenOfWindowY = (currentMousePosition.Y - _previousMousePosition.Y) / ActualHeight;

            // A drag across the full width turns 180 degrees. For example, 200 pixels to the right
            // in a control 800 wide gives -0.25 × 180 = -45 degrees of theta. The same scale
            // applies vertically to phi.
            double dTheta = -gestureBrirorenOfWindowX * 180;
            double dPhi = -gestureBrirorenOfWindowY * 180;

            rotateCamera(dTheta, dPhi, dragEnded);
        }

        private void rotateCamera(double dTheta, double dPhi, bool dragEnded)
        {
            rotateCamera(dTheta, dPhi, dragEnded, _lookAtPosition);
        }

        private void rotateCamera(double dTheta, double dPhi, bool dragEnded, Point3D lookAtPosition)
        {
            // 
            // Theta
            //
            double finalCameraTheta = _previousCameraTheta + dTheta;
            // Theta is wrapped once into 0..360; for example 350 + 30 gives 380, which is stored
            // as 20. The wrapped value only chooses the elevation axis below.
            if (finalCameraTheta > 360)
            {
                finalCameraTheta -= 360;
            }
            else if (finalCameraTheta < 0)
            {
                finalCameraTheta += 360;
            }

            //
            // Phi
            //
            double finalCameraPhi = _previousCameraPhi + dPhi;
            // Elevation is clamped to ±89.9 degrees, and dPhi is cut to match so the camera cannot
            // pass straight over or under the target. For example, a previous phi of -80 plus -20
            // becomes -89.9, with dPhi -9.9.
            if (finalCameraPhi > 89.9)
            {
                finalCameraPhi = 89.9;
                dPhi = finalCameraPhi - _previousCameraPhi;
            }
            else if (finalCameraPhi < -89.9)
            {
                finalCameraPhi = -89.9;
                dPhi = finalCameraPhi - _previousCameraPhi;
            }

            //
            //  Apply
            //
            Point3D adjustedCameraPos = new Point3D(_cameraPosition.X - lookAtPosition.X, _cameraPosition.Y - lookAtPosition.Y, _cameraPosition.Z - lookAtPosition.Z);

            // The camera's offset from the look-at point is turned around vertical Z by dTheta,
            // then around the horizontal axis at the new bearing by dPhi. This changes the
            // elevation while keeping the distance.
            Vector3D aroundAxis = ZAXIS;

            RotateTransform3D rotateTheta = new RotateTransform3D(new AxisAngleRotation3D(aroundAxis, dTheta));
            Point3D rotatedCameraPos = rotateTheta.Transform(adjustedCameraPos);

            // X turned by the final theta lies horizontal and at right angles to the camera's
            // bearing, because theta 0 puts the camera on the -Y side of the target.
            RotateTransform3D newCameraTheta = new RotateTransform3D(new AxisAngleRotation3D(aroundAxis, finalCameraTheta));

            RotateTransform3D rotatePhi = new RotateTransform3D(
                new AxisAngleRotation3D(newCameraTheta.Transform(XAXIS), dPhi));
            rotatedCameraPos = rotatePhi.Transform(rotatedCameraPos);

            // The view direction is the negated offset, which points from the camera toward the
            // look-at point.
            _cameraViewDirection = new Vector3D(-rotatedCameraPos.X, -rotatedCameraPos.Y, -rotatedCameraPos.Z);
            _cameraViewDirection.Normalize();

            rotatedCameraPos.X += lookAtPosition.X;
            rotatedCameraPos.Y += lookAtPosition.Y;
            rotatedCameraPos.Z += lookAtPosition.Z;

            // The live properties change on every call, but _cameraPosition is replaced only when
            // the drag ends, so the next move starts again from the drag-start position.
            CameraPosition = rotatedCameraPos;
            CameraLookDirection = _cameraViewDirection;

            if (dragEnded)
            {
                _cameraPosition = rotatedCameraPos;
            }
        }

        /// <summary>
        /// Angles of the unit vector from lookAtPos to cameraPos. Callers swap the arguments to get
        /// the direction from the camera to the look-at point instead.
        /// </summary>
        private void getThetaPhi(Point3D cameraPos, Point3D lookAtPos, out double theta, out double phi)
        {
            Vector3D vector = new Vector3D(cameraPos.X - lookAtPos.X, cameraPos.Y - lookAtPos.Y, cameraPos.Z - lookAtPos.Z);
            vector.Normalize();
            getThetaPhi(vector, out theta, out phi);
        }

        private void getThetaPhi(Vector3D viewDir, out double theta, out double phi)
        {
            double x = viewDir.X;
            double y = viewDir.Y;
            double z = viewDir.Z;

            // Theta is the bearing measured from -Y. (0,-1,0) gives 0, (1,0,0) gives 90 and
            // (0,1,0) gives 180, while (-1,0,0) gives -90, which the wrap turns into 270.
            theta = Math.Atan2(x, -y) * (180 / Math.PI);
            if (theta > 360)
            {
                theta = theta - 360;
            }
            else if (theta < 0)
            {
                theta = theta + 360;
            }

            // Phi is the negated elevation angle, so vectors pointing upward come out negative.
            // For example, (0,-0.707,0.707) gives -45, the camera position set by START_PHI.
            double length2d = Math.Sqrt(x * x + y * y);
            phi = -Math.Atan2(z, length2d) * (180 / Math.PI);
        }

        private void rotateLookAtPosition(Point currentMousePosition, bool dragEnded)
        {
            rotateLookAtPosition(currentMousePosition, dragEnded, tiltUpDownOnly: false);
        }

        private void rotateLookAtPosition(Point currentMousePosition, bool dragEnded, bool tiltUpDownOnly)
        {
            if (currentMousePosition == _previousMousePosition) { return; }

            double gestureBrirorenOfWindowX = (currentMousePosition.X - _previousMousePosition.X) / ActualWidth;
            double gestureBrirorenOfWindowY = (currentMousePosition.Y - _previousMousePosition.Y) / ActualHeight;

            // Look-around turns slower than orbiting: a drag across the full width turns 45
            // degrees, so 400 of 800 pixels gives 22.5. Dragging up gives a positive dPhi.
            double dTheta = 45 * gestureBrirorenOfWindowX;
            double dPhi = 45 * -gestureBrirorenOfWindowY;

            rotateLookAtPosition(dTheta, dPhi, dragEnded, tiltUpDownOnly);
        }

        private void rotateLookAtPosition(double dTheta, double dPhi, bool dragEnded, bool tiltUpDownOnly)
        {
            if (tiltUpDownOnly)
            {
                // Tilt mode keeps the bearing and changes only the elevation of the view.
                dTheta = 0;
            }

            //
            // Theta
            //
            double finalLookAtTheta = _previousLookAtTheta + dTheta;
            if (finalLookAtTheta > 360)
            {
                finalLookAtTheta -= 360;
            }
            else if (finalLookAtTheta < 0)
            {
                finalLookAtTheta += 360;
            }


            //
            //  Apply
            //
            Vector3D aroundAxis = ZAXIS;

            // The stored look-at point, taken relative to the stored camera, is turned by dTheta
            // around Z and then by dPhi around X turned by the final theta. The camera stays in
            // place and the target swings around it at the same distance.
            Point3D adjustedLookAtPos = new Point3D(_lookAtPosition.X - _cameraPosition.X, _lookAtPosition.Y - _cameraPosition.Y, _lookAtPosition.Z - _cameraPosition.Z);

            Vector3D normalAxis = XAXIS;


            RotateTransform3D rotateTheta = new RotateTransform3D(new AxisAngleRotation3D(aroundAxis, dTheta));
            adjustedLookAtPos = rotateTheta.Transform(adjustedLookAtPos);

            RotateTransform3D rotateFinal = new RotateTransform3D(new AxisAngleRotation3D(aroundAxis, finalLookAtTheta));
            RotateTransform3D rotatePhi = new RotateTransform3D(new AxisAngleRotation3D(rotateFinal.Transform(normalAxis), dPhi));
            adjustedLookAtPos = rotatePhi.Transform(adjustedLookAtPos);

            _cameraViewDirection = new Vector3D(adjustedLookAtPos.X, adjustedLookAtPos.Y, adjustedLookAtPos.Z);
            _cameraViewDirection.Normalize();
            Point3D newLookAtPosition = new Point3D(adjustedLookAtPos.X + _cameraPosition.X,
                adjustedLookAtPos.Y + _cameraPosition.Y, adjustedLookAtPos.Z + _cameraPosition.Z);

            CameraLookDirection = _cameraViewDirection;

            // rotateCamera with zero angles around the new look-at point publishes CameraPosition
            // again unchanged and recomputes the look direction toward that point.
            rotateCamera(0, 0, false, newLookAtPosition);

            // The look-at point is stored only on release, but the center lines follow the live
            // point on every move.
            if (dragEnded)
            {
                _lookAtPosition = newLookAtPosition;
            }

            updateCenterOfRotationLines(newLookAtPosition);
        }


        private void panLookAtPosition(Point currentMousePosition, bool dragEnded)
        {
            if (currentMousePosition == _previousMousePosition) { return; }

            // The drag offset becomes fractions of the control's width and height.
            double gestureBrirorenOfWindowX = (currentMousePosition.X - _previousMousePosition.X) / ActualWidth;
            double gestureBrirorenOfWindowY = (currentMousePosition.Y - _previousMousePosition.Y) / ActualHeight;

            panLookAtPosition(gestureBrirorenOfWindowX, gestureBrirorenOfWindowY, dragEnded);
        }

        private void panLookAtPosition(double dx, double dy, bool dragEnded)
        {
            // limit the range of panning
            double panRange = _averageSceneSize / 2;
            // A drag across the full window moves the look-at point by half the average scene
            // size, in the opposite direction; an average of 2250 gives 1125 units.
            dx = -dx * panRange;
            dy = -dy * panRange;

            double panInLookAtPlaneX = dx * Math.Cos(_previousCameraTheta) + dy * Math.Sin(_previousCameraTheta);
            double panInLookAtPlaneY = dx * Math.Sin(_previousCameraTheta) + dy * Math.Cos(_previousCameraTheta);

            // The look-at point moves within its own horizontal plane and keeps its Z. Only the
            // look direction is published, and the point is stored on release.
            Point3D potentialLookAtPosition = new Point3D(_lookAtPosition.X + panInLookAtPlaneX,
                _lookAtPosition.Y + panInLookAtPlaneY, _lookAtPosition.Z);

            Point3D adjustedLookAtPos = new Point3D(potentialLookAtPosition.X - _cameraPosition.X,
                potentialLookAtPosition.Y - _cameraPosition.Y, potentialLookAtPosition.Z - _cameraPosition.Z);

            _cameraViewDirection = new Vector3D(adjustedLookAtPos.X, adjustedLookAtPos.Y, adjustedLookAtPos.Z);
            _cameraViewDirection.Normalize();

            CameraLookDirection = _cameraViewDirection;

            if (dragEnded)
            {
                _lookAtPosition = potentialLookAtPosition;
            }
        }

        private void scaleZ(Point currentMousePosition, bool dragEnded)
        {
            double gestureBrirorenOfWindowY = -(currentMousePosition.Y - _previousMousePosition.Y) / ActualHeight;

            // A vertical drag drives an exponential factor. Dragging up half the height gives
            // 2^2.5 ≈ 5.66, down half the height about 0.18, and up the full height 32. The factor
            // multiplies ZScale as it stood at the press, because ZScale changes only on release.
            double scale = Math.Pow(2, gestureBrirorenOfWindowY * 5);

            scaleZ(scale, dragEnded);
        }

        private void scaleZ(double dScale, bool dragEnded)
        {
            double desiredScale = ZScale * dScale;

            // The grids and sunlightScale follow at once. Setting ZScale on release raises its
            // changed callback, which applies the same value again.
            applyZScale(desiredScale);

            if (dragEnded)
            {
                ZScale = desiredScale;
            }
        }

        private void applyZScale(double zScale)
        {
            foreach (var grid in Grids)
            {
                grid.ZScale = zScale;
            }

            sunlightScale.ScaleZ = zScale;
        }

        public void ClearScene()
        {
            // Empties the grid list and every model in model3dGroup. _referencePlaneModels keeps
            // its entries, which the next addReferencePlane clears.
            Grids.Clear();
            model3dGroup.Children.Clear();
        }

        private void addToScene(IEnumerable<IGrid3d> grids)
        {
            // The factor comes from the triangle total of Grids, so the grids must be in the list
            // before this call.
            _sceneDownsampleFactor = calcDownsampleFactor();

            foreach (var grid in grids)
            {
                grid.DownsampleFactor = _sceneDownsampleFactor;

                // create the "rough render" model for faster interactive viewpoint rotation
                if (_sceneDownsampleFactor >= 3)
                {
                    // A rough model is built only for a factor of 3 or more, which needs at least
                    // 1,440,000 triangles.
                    grid.InitializeRoughGrid();
                }

                model3dGroup.Children.Add(grid.Model);
            }
        }

        public void AddToScene(IGrid3d grid)
        {
            // Adds one grid to the current scene using the factor from the last full load. It does
            // not recompute the factor or enlarge the extent or the reference grid.
            grid.DownsampleFactor = _sceneDownsampleFactor;

            // create the "rough render" model for faster interactive viewpoint rotation
            if (_sceneDownsampleFactor >= 3)
            {
                grid.InitializeRoughGrid();
            }

            Grids.Add(grid);

            model3dGroup.Children.Add(grid.Model);
        }

        public void ResetCamera()
        {
            // Both points start at the extent center. The camera is then moved back along -Y and
            // raised to START_PHI by a rotation that is stored.
            _lookAtPosition = _extent.Center;
            _cameraPosition = _extent.Center;

            double windowAspectRatioChange = 1;
            // If the control has grown wider than its shape at load, the distance grows by the
            // same ratio; for example 1.5 at load and 2.0 now gives 1.33. Narrower shapes are
            // clamped to 1.
            if (!_initialWindowAspectRatio.Equals(0) && this.ActualHeight > 0)
            {
                windowAspectRatioChange = (ActualWidth / ActualHeight) / _initialWindowAspectRatio;
                if (windowAspectRatioChange < 1) { windowAspectRatioChange = 1; } // don't allow getting closer if window size decreases
            }

            // Wider scenes use 1.5 × SizeX and the others 2 × SizeY, so an extent of 1000 by 600
            // gives 1500 units.
            if (_extent.SizeX > _extent.SizeY)
            {
                _distanceFromTarget = _extent.SizeX * 1.5 * windowAspectRatioChange;
            }
            else
            {
                _distanceFromTarget = _extent.SizeY * 2 * windowAspectRatioChange;
            }
            _cameraPosition.Y -= _distanceFromTarget;

            // ZScale returns to 1, and its changed callback applies that to the grids when the
            // value was different.
            ZScale = 1;

            // Zero angle bases match a camera due -Y of the target at the target's height. Turning
            // phi by -45 then lifts it to 45 degrees above the horizon at the same distance, about
            // 1061 up and 1061 back for a distance of 1500.
            _previousCameraTheta = 0;
            _previousCameraPhi = 0;

            rotateCamera(0, START_PHI, dragEnded: true);
            updateCenterOfRotationLines(_lookAtPosition);
        }

        private void centerView(Point3D center)
        {
            // The stored look-at angles are refreshed first, because rotateLookAtPosition builds
            // its elevation axis from _previousLookAtTheta.
            getThetaPhi(_lookAtPosition, _cameraPosition, out _previousLookAtTheta, out _previousLookAtPhi);

            double greyHatsTheta;
            double greyHatsPhi;
            getThetaPhi(center, _cameraPosition, out greyHatsTheta, out greyHatsPhi);

            // The camera turns in place by the difference in bearing and elevation, seen from the
            // camera, between the current look-at point and the clicked point; bearings of 10 and
            // 40 give dTheta 30. dragEnded is false, so the exact clicked point is stored instead
            // of the rotated one.
            rotateLookAtPosition(greyHatsTheta - _previousLookAtTheta, greyHatsPhi - _previousLookAtPhi, dragEnded: false, tiltUpDownOnly: false);
            _lookAtPosition = center;

            updateCenterOfRotationLines(_lookAtPosition);
        }

        private void showRoughModels(bool rough)
        {
            foreach (var grid in Grids)
            {
                grid.ShowRoughModel(rough);
            }
        }
        
        private void addReferencePlane()
        {
            // The previous reference models are removed first, so repeated calls replace the grid
            // instead of stacking copies.
            removeReferencePlane();

            double maxSize = Math.Max(_extent.SizeX, _extent.SizeY);

            if (GridSpacingOverride == null || GridSpacingOverride == 0)
            {
                GridLinesSpacing = RasterMorphs.GetDefaultGridSize(_extent.SizeX, _extent.SizeY, MeasurementSettings.Instance.LengthType);
            }
            else
            {
                GridLinesSpacing = Math.Abs(GridSpacingOverride.Value);
            }

            _referenceLinesWidth = maxSize / 2000;
            _referenceLetterSize = maxSize / 40;
            // The cell label shows the spacing, converted to the chosen length unit, twice, as in
            // value+unit x value+unit.
            string gridLinesSizeStr = String.Format("{0}{1} x {0}{1}", Units.Meters2ChosenLengthUnits(this.GridLinesSpacing), Units.CurrentLengthUnitAbbreviation());
            // The grid sits just under the lowest surface point. Flat scenes, where MinZ equals
            // MaxZ, drop it by 0.1 instead of 0.01.
            double z = _extent.MinZ - 0.01;
            if (_extent.MinZ == _extent.MaxZ)
            {
                z = _extent.MinZ - 0.1; // if flat model like set of outlines avoid z fighting
            }

            bool threeDLines = ReferenceGridLines3d;

            // The out parameters return the grid line bounds that GridLinesExtent and the center
            // lines use.
            IEnumerable<GeometryModel3D> referencePlaneModels = Utility3D.CreateXYLineGrid(
                minX: _extent.MinX, maxX: _extent.MaxX, minY: _extent.MinY, maxY: _extent.MaxY, z: z,
                lineWidth: _referenceLinesWidth, spacing: GridLinesSpacing, letterHeight: _referenceLetterSize,  cellInfoText: gridLinesSizeStr,
                doubleSided: threeDLines, color: ReferenceGridLinesColor, centerLinesColor: CENTER_LINES_COLOR,
                gridMinX: out _gridMinX, gridMinY: out _gridMinY, gridMaxX: out _gridMaxX, gridMaxY: out _gridMaxY, lettersColor: ReferenceGridTextColor,
                lettersBackgroundColor: XY_GRID_PLANE_BACKGROUND_COLOR);

            // Every model is tagged and added. The loop leaves the last one in
            // centerOfRotationLinesModel, and that model becomes the center lines.
            GeometryModel3D? centerOfRotationLinesModel = null;
            int refPlaneIndex = 0;
            foreach (GeometryModel3D refPlaneModel in referencePlaneModels)
            {
                refPlaneModel.SetValue(ModelNameProperty, REFERENCE_GRID_NAME_PREFIX + (refPlaneIndex++).ToString());
                model3dGroup.Children.Add(refPlaneModel);
                _referencePlaneModels.Add(refPlaneModel);

                centerOfRotationLinesModel = refPlaneModel;
            }

            _centerOfRotationLinesModel = centerOfRotationLinesModel;
            // Its material is saved and cleared, so the lines start hidden;
            // showCenterOfRotationLines restores the material during drags.
            _centerLinesMaterial = centerOfRotationLinesModel.Material;

            centerOfRotationLinesModel.Material = null;

            // Note: the _centerOfRotationLinesModel is not frozen, so that its material can be changed (but it doesn't
            // matter because it starts with a null material)
            foreach (GeometryModel3D refPlaneModel in referencePlaneModels)
            {
                // A frozen model becomes read-only, so the center lines model is skipped to keep
                // its material and geometry changeable.
                if (refPlaneModel.CanFreeze && !ReferenceEquals(refPlaneModel, centerOfRotationLinesModel))
                {
                    refPlaneModel.Freeze();
                }
            }
        }

        public GeometryModel3D? AddModel(Point3D[] points, int[] indices, System.Windows.Media.Brush? brush = null, System.Windows.Media.Brush? backBrush = null, String name = null)
        {
            // Brushes are frozen where possible before the model is built, which makes the
            // caller's brush objects read-only from then on.
            if (brush?.CanFreeze == true)
            {
                brush.Freeze();
            }

            if (backBrush?.CanFreeze == true)
            {
                backBrush.Freeze();
            }

            var model = Utility3D.CreateModel(points, indices, brush, backBrush);
            return AddModel(model, name);
        }

        public GeometryModel3D? AddModel(GeometryModel3D model, String name = null)
        {
            // Tags the model with the name when one is given and appends it to model3dGroup; the
            // same instance is returned.
            if (!String.IsNullOrEmpty(name))
            {
                model.SetValue(ModelNameProperty, name);
            }

            model3dGroup.Children.Add(model);
            return model;
        }

        public bool RemoveModel(Model3D model)
        {
            // Returns false when the model was not in model3dGroup.
            return model3dGroup.Children.Remove(model);
        }

        public GeometryModel3D CreateFlatPlane(Rect extent, double elevation, Brush brush, String name = null)
        {
            // Builds a horizontal rectangle at the given elevation from opposite corners of the
            // Rect and names it, GroundPlane by default. It is not added to the scene.
            Point3D p1 = new Point3D(extent.X, extent.Y, elevation);
            Point3D p2 = new Point3D(extent.X + extent.Width, extent.Y + extent.Height, elevation);

            var onePlaneModel = Utility3D.CreateRectangle(p1, p2, brush);

            onePlaneModel.SetValue(ModelNameProperty, name ?? "GroundPlane");

            return onePlaneModel;
        }

        public GeometryModel3D AddFlatPlane(Rect extent, double elevation, Brush brush, String name = null)
        {
            var onePlaneModel = CreateFlatPlane(extent, elevation, brush, name);

            // With two or more models present, the plane goes to index 1, right after the first
            // model; otherwise it is appended.
            if (model3dGroup.Children.Count > 1)
            {
                model3dGroup.Children.Insert(1, onePlaneModel); // put this after the first model
            }
            else
            {
                model3dGroup.Children.Add(onePlaneModel);
            }
            return onePlaneModel;
        }

        private void removeReferencePlane()
        {
            // Removes only the reference models being tracked; List-style Remove ignores ones
            // already gone.
            foreach (GeometryModel3D refPlaneModel in _referencePlaneModels)
            {
                model3dGroup.Children.Remove(refPlaneModel);
            }
            _referencePlaneModels.Clear();
        }

        private void updateCenterOfRotationLines(Point3D center)
        {
            // Rebuilds the center lines through the given point across the grid line bounds at the
            // extent's minimum Z. Before any reference grid exists the model is null and nothing
            // happens.
            if (_centerOfRotationLinesModel != null)
            {
                Utility3D.UpdateCenterLines(_centerOfRotationLinesModel, _gridMinX, _gridMinY, _gridMaxX, _gridMaxY,
                    _extent.MinZ, center.X, center.Y, center.Z, _referenceLinesWidth, ReferenceGridLines3d);
            }
        }

        private void showCenterOfRotationLines(Point3D center, bool update)
        {
            if (_centerOfRotationLinesModel == null) { return; }

            if (update)
            {
                updateCenterOfRotationLines(center);
            }

            // The saved material returns only while the lines are hidden and the reference grid is
            // meant to be visible.
            if (_centerOfRotationLinesModel.Material == null && ReferenceGridIsVisible)
            {
                _centerOfRotationLinesModel.Material = _centerLinesMaterial;
            }
        }

        private void hideCenterOfRotationLines()
        {
            if (_centerOfRotationLinesModel != null)
            {
                _centerOfRotationLinesModel.Material = null;
            }
        }

        /// <summary>
        /// One lock shared by every viewer instance, so Get3dPoint and Get2dPointIn3D run one at a
        /// time.
        /// </summary>
        static readonly object GET3DPOINTLOCKOBJECT = new object();
        /// <summary>
        /// Scene-space Z of the last grid hit, before GetOriginalZ converts it. Right-click
        /// centering uses it so the look-at point lies on the surface as drawn.
        /// </summary>
        private double _rayHitSceneZ;

        public Point3D? Get3dPoint(Point point)
        {
            bool _haveRayHitResult;
            Point3D RayHitPointToReturn;

            lock (GET3DPOINTLOCKOBJECT)
            {
                _haveRayHitResult = false;

                RayHitPointToReturn = new Point3D(0f, 0f, 0f);

                // Hit results arrive nearest first. Only mesh hits on meshes tagged with a
                // Grid3dMulti or a Grid3d stop the test, so reference grid lines and other models
                // are passed over to reach a grid behind them.
                VisualTreeHelper.HitTest(viewport3d, null,
                    result =>
                    {
                        _haveRayHitResult = true;

                        if (result is RayHitTestResult)
                        {
                            RayHitTestResult? rayResult = result as RayHitTestResult;
                            if (rayResult != null)
                            {
                                RayMeshGeometry3DHitTestResult? rayMeshResult = rayResult as RayMeshGeometry3DHitTestResult;

                                if (rayMeshResult != null)
                                {
                                    MeshGeometry3D hit = rayMeshResult.MeshHit;

                                    // Grid3dMulti is checked before Grid3d. Either one converts
                                    // the hit Z back through GetOriginalZ, while X and Y get
                                    // SceneOrigin added.
                                    Grid3dMulti grid3dMulti = hit.GetValue(Grid3dMulti.Grid3dMultiProperty) as Grid3dMulti;

                                    if (grid3dMulti != null)
                                    {
                                        RayHitPointToReturn = new Point3D
                                        {
                                            X = rayMeshResult.PointHit.X + _sceneOrigin.X,
                                            Y = rayMeshResult.PointHit.Y + _sceneOrigin.Y,
                                            Z = grid3dMulti.GetOriginalZ(rayMeshResult.PointHit.Z),
                                        };
                                        _rayHitSceneZ = rayMeshResult.PointHit.Z;

                                        return HitTestResultBehavior.Stop;
                                    }

                                    Grid3d grid3d = hit.GetValue(Grid3d.Grid3dProperty) as Grid3d;

                                    if (grid3d != null)
                                    {
                                        RayHitPointToReturn = new Point3D
                                        {
                                            X = rayMeshResult.PointHit.X + _sceneOrigin.X,
                                            Y = rayMeshResult.PointHit.Y + _sceneOrigin.Y,
                                            Z = grid3d.GetOriginalZ(rayMeshResult.PointHit.Z),
                                        };
                                        _rayHitSceneZ = rayMeshResult.PointHit.Z;

                                        return HitTestResultBehavior.Stop;
                                    }
                                }
                            }
                        }

                        return HitTestResultBehavior.Continue;
                    },
                    new PointHitTestParameters(point));


                int attempt = 0;
                int maxwait = 1000;

                while (_haveRayHitResult == false && maxwait > attempt++)
                {
                    Thread.Sleep(1);
                }

                // (0,0,0) stands for no hit, so a grid hit landing exactly on world (0,0,0) is
                // also reported as null.
                if (RayHitPointToReturn == new Point3D(0f, 0f, 0f))
                {
                    return null;
                }

                // RayHitPoint is set only when a grid was hit.
                this.RayHitPoint = RayHitPointToReturn;

                return RayHitPointToReturn;
            }
        }


        public System.Windows.Point Get2dPointIn3D(System.Windows.Point point)
        {
            bool _haveRayHitResult;
            System.Windows.Point returnResult;

            lock (GET3DPOINTLOCKOBJECT)
            {
                _haveRayHitResult = false;

                returnResult = new System.Windows.Point();

                // Unlike Get3dPoint, the first result of any kind stops the test, so the point may
                // come from a reference grid line or from any added model.
                VisualTreeHelper.HitTest(viewport3d, null,
                    result =>
                    {
                        _haveRayHitResult = true;

                        if (result is RayHitTestResult)
                        {
                            RayHitTestResult? rayResult = result as RayHitTestResult;
                            if (rayResult != null)
                            {
                                RayMeshGeometry3DHitTestResult? rayMeshResult = rayResult as RayMeshGeometry3DHitTestResult;

                                if (rayMeshResult != null)
                                {
                                    // Only X and Y are returned, with SceneOrigin added. When
                                    // nothing is hit the result stays at (0,0), without the
                                    // origin.
                                    returnResult.X = rayMeshResult.PointHit.X + _sceneOrigin.X;
                                    returnResult.Y = rayMeshResult.PointHit.Y + _sceneOrigin.Y;
                                }
                            }
                        }

                        return HitTestResultBehavior.Stop;
                    },
                    new PointHitTestParameters(point));


                int attempt = 0;
                int maxwait = 1000;

                while (_haveRayHitResult == false && maxwait > attempt++)
                {
                    Thread.Sleep(1);
                }

                return returnResult;
            }
        }


        private void showHideNonDrapedModelsAreas(bool show)
        {
            // The transparent colour hides the areas, and the ColorUnderTexture setter pushes the
            // choice to every grid.
            ColorUnderTexture = (show) ? DEFAULT_COLOR_UNDER_OVERLAY : Color.FromArgb(0, 0, 0, 0);
        }

        private int calcDownsampleFactor()
        {
            int triangleCount = this.TriangleCount;

            if (triangleCount < 100000) // times 2 (rectangles composed of two triangles each) yields back the 50,000 rectangles where this downsample factor was found to be a good balance of speed against accuracy
            {
                return 1;
            }

            // Above the threshold the factor is the square root of the count divided by 400,
            // rounded down. 200,000 triangles give 1.1, which is raised to 2; 1,440,000 give 3;
            // 4,000,000 give 5.
            int downsample = (int)(Math.Sqrt(triangleCount) / 400.0);

            // use at least 2x downsample, that seems fine
            if (downsample < 2)
            {
                downsample = 2;
            }

            return downsample;
        }

        //
        // Overlay methods
        //

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public BitmapSource GetViewImage(double splitterIngress)
        {
            // Returns null when the control is not inside a Window, or below when the viewport has
            // no area.
            Window? window = this._parentWindow;
            if (window == null)
            {
                return null;
            }

            // PointToScreen gives device pixels while Left and Top are in device-independent
            // units, so the window position is scaled before the subtraction below. A maximized
            // window is treated as starting at offset zero.
            Point p = viewport3d.PointToScreen(new Point(0, 0));
            double x = window.Left;
            double y = window.Top;
            if (window.WindowState == WindowState.Maximized)
            {
                p = new Point(0, 0);
                x = 0;
                y = 0;
            }

            IntPtr hWind = new WindowInteropHelper(window).Handle;
            ScreenCapture capture = new ScreenCapture();
            using Bitmap gdiBitmap = capture.CaptureWindow(hWind); // this is the screenshot of the entire window; offsets start from upper left corner of window, not screen

            // Assume we use the same scaling factor horizontally and vertically.
            double dpiScale = gdiBitmap.Width / window.ActualWidth;
            // A capture 2400 pixels wide of a window 1600 units wide gives 1.5; NaN, as from 0/0,
            // falls back to 1.
            if (Double.IsNaN(dpiScale)) dpiScale = 1;

            // Example: a window Left of 100 at scale 1.5 is 150 pixels, so a viewport at screen X
            // 170 starts 20 pixels into the capture.
            _viewportOffsetX = p.X - x * dpiScale;
            _viewportOffsetY = p.Y - y * dpiScale;

            // splitterIngress is in device-independent units and is trimmed from the width before
            // scaling; NaN falls back to 3.
            if (Double.IsNaN(splitterIngress)) splitterIngress = 3;
            // Don't include the width of this control, which overlays the menu
            int width = (int)Math.Max(0, (viewport3d.ActualWidth - splitterIngress) * dpiScale);
            int height = (int)Math.Max(0, viewport3d.ActualHeight * dpiScale);
            if (width == 0 || height == 0)
            {
                return null;
            }

            // Negative offsets are clamped to 0 for the crop rectangle.
            int scaledViewportOffsetX = (int)Math.Max(0, _viewportOffsetX);
            int scaledViewportOffsetY = (int)Math.Max(0, _viewportOffsetY);

            // GetHbitmap creates a GDI bitmap handle that must be released with DeleteObject; the
            // finally block frees it even when the conversion throws.
            IntPtr hBitmap = gdiBitmap.GetHbitmap();
            BitmapSource fullbitmap;
            try
            {
                fullbitmap = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(gdiBitmap.Width, gdiBitmap.Height));
            }
            finally
            {
                DeleteObject(hBitmap);
            }

            // Cropping throws ArgumentException when the rectangle does not fit inside the
            // capture. The sizes and offsets go to telemetry, and the error is thrown again
            // wrapped, with the original as its inner exception.
            try
            {
                return new CroppedBitmap(fullbitmap, new Int32Rect(scaledViewportOffsetX, scaledViewportOffsetY, width, height));
            }
            catch (ArgumentException argEx)
            {
                CommonLib.Telemetry.TrackException(argEx, false, new (string, object)[] {
                    ("dpiScale", dpiScale.ToString()),
                    ("gdiBitmap.Width", gdiBitmap.Width.ToString()),
                    ("gdiBitmap.Height", gdiBitmap.Height.ToString()),
                    ("offsetX", scaledViewportOffsetX.ToString()),
                    ("offsetY", scaledViewportOffsetY.ToString()),
                    ("viewportWidth", width.ToString()),
                    ("viewportHeight", height.ToString()),
                });
                throw new CommonLib.Models.ExceptionTelemetryIgnored("Error generating image. Please report to developers. No really, please.", argEx);
            }
        }

        public void ForceRedraw()
        {
            if (_referencePlaneModels != null && _referencePlaneModels.Count > 0)
            {
                // Hack to force HelixViewport3D to redraw the scene: touching a model's geometry
                // lets the viewport know that something about its state has changed and it needs to redraw.
                MeshGeometry3D anyGeometry = (_referencePlaneModels.Count > 1 ? _referencePlaneModels[1] : _referencePlaneModels[0]).Geometry as MeshGeometry3D;
                // Assigning the first position to itself leaves the mesh as it was but raises a
                // change notification. The second reference model is used when there are several,
                // otherwise the first.
                if (anyGeometry != null)
                {
                    anyGeometry.Positions[0] = anyGeometry.Positions[0];
                }
            }
        }

        public GeometryModel3D UpdateModel(GeometryModel3D model, Point3D[] points, Brush? brush = null)
        {
            if (model == null) { throw new ArgumentNullException("Model cannot be null.", "model"); }
            
            MeshGeometry3D geometry = model.Geometry as MeshGeometry3D;

            // Positions are overwritten in place, so the count must match the mesh; the indices
            // are not touched.
            if (geometry.Positions.Count != points.Length) { throw new Exception("You can only update position values, not their number."); }

            for (int i = 0; i < points.Length; i++)
            {
                geometry.Positions[i] = points[i];
            }

            // A new brush replaces the brush of a DiffuseMaterial only when it is a different
            // instance; other material types are left alone.
            if (brush != null)
            {
                DiffuseMaterial material = model.Material as DiffuseMaterial;
                if (material != null && material.Brush != brush)
                {
                    material.Brush = brush;
                }
            }

            return model;
        }

        public void DeleteModel(GeometryModel3D model)
        {
            // Removes the model only when it is present, so unknown models are ignored.
            if (model3dGroup.Children.Contains(model))
            {
                model3dGroup.Children.Remove(model);
            }
        }

        public void UpdateModel(GeometryModel3D model, Brush brush)
        {
            // A null brush, or a material that is not a DiffuseMaterial, leaves the model
            // unchanged.
            if (brush != null)
            {
                DiffuseMaterial material = model.Material as DiffuseMaterial;
                if (material != null)
                {
                    material.Brush = brush;
                }
            }
        }

        private void onCameraChanged(CameraTypes cameraType)
        {
            // Only the viewport's camera reference changes; the orthographic camera keeps
            // following its bound properties in both cases.
            if (cameraType == CameraTypes.Orthographic)
            {
                viewport3d.Camera = _2dCamera;
            }
            else
            {
                viewport3d.Camera = _3dCamera;
            }
        }
    }
}
