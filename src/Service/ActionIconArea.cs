/*
 * Holds an item's position and size. Full screen means origin 0,0 and size 29 by 29, which
 * MakeFullScreen sets, IsFullScreen tests and the defaults already match.
 */
namespace Zalbevan.Service
{
    using System;

    public class ActionIconArea
    {
        public Int32 X { get; set; } = 0;
        
        public Int32 Y { get; set; } = 0;
        
        public Int32 Width { get; set; } = 29;

        public Int32 Height { get; set; } = 29;

        public void Set(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Boolean IsFullScreen()
        {
            return X == 0 && Y == 0 && Width == 29 && Height == 29;
        }

        public void MakeFullScreen()
        {
            Set(0, 0, 29, 29);
        }

        public void Center()
        {
            // Integer division rounds down: a width of 10 gives X = 19 / 2 = 9.
            X = (29 - Width) / 2;
            Y = (29 - Height) / 2;
        }
    }
}
