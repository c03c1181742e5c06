using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Provides static properties that returns informaation about mouse states for namespace
    /// </summary>
    public static class MouseHelpers
    {



        /// <summary>
        /// Returns true if only the left mouse button is pressed
        /// </summary>
        public static bool IsOnlyLeftPressed
        {
            get
            {
                return Mouse.LeftButton == MouseButtonState.Pressed && new[]
                {
                    Mouse.RightButton,
                    Mouse.MiddleButton,
                    Mouse.XButton1,
                    Mouse.XButton2,
                }.All(b => b == MouseButtonState.Released);
            }
        }

        /// <summary>
        /// gets the mouse buttonss that are pressed currently
        /// </summary>
        public static MouseButtonType PressedMouseButtons
        {
            get
            {

                MouseButtonType btnType = MouseButtonType.None;
                if (Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                    btnType |= MouseButtonType.Left;
                if (Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed)
                    btnType |= MouseButtonType.Right;
                if (Mouse.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
                    btnType |= MouseButtonType.Middle;
                if (Mouse.XButton1 == MouseButtonState.Pressed)
                    btnType |= MouseButtonType.XButton1;
                if (Mouse.XButton2 == MouseButtonState.Pressed)
                    btnType |= MouseButtonType.XButton2;

                return btnType;

            }
        }






    }

}
