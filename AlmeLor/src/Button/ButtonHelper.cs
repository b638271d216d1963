/*
 * Maps each Button value to a numeric window message code, built as an offset above the Windows
 * WM_USER base of 0x0400. GetWindowMessageCode is the only public member, so callers see just its
 * uint result and never the constants. A button without a case is rejected with an exception
 * instead of getting a default code, so a new Button value also needs a constant and a case here.
 */
namespace AlmeLor.Button
{
    public class ButtonHelper 
    {
        /* a few windows message IDs have to be used here */
        private const int WM_USER                   = 0x0400;
        private const int WM_DVR_STATUS_NOTIFY      = (WM_USER + 500);
        /// <summary>
        /// The button offsets fill 504 to 537 with no gaps or repeats, but they are not in
        /// declaration order: FUNC_C is 523, and FUNC_D to FUNC_H take 530, 531 and 535 to 537,
        /// between the other groups. Worked example: Stop is 0x0400 + 504 = 1528, or 0x05F8.
        /// </summary>
        private const int WM_DVR_BUTTON_STOP        = (WM_USER + 504);
        private const int WM_DVR_BUTTON_PLAY        = (WM_USER + 505);
        private const int WM_DVR_BUTTON_REW         = (WM_USER + 506);
        private const int WM_DVR_BUTTON_FF          = (WM_USER + 507);
        private const int WM_DVR_BUTTON_REC         = (WM_USER + 508);
        private const int WM_DVR_BUTTON_ERASE       = (WM_USER + 509);
        private const int WM_DVR_BUTTON_INDEX       = (WM_USER + 510);
        private const int WM_DVR_BUTTON_MENU        = (WM_USER + 511);
        private const int WM_DVR_BUTTON_FOLDER      = (WM_USER + 512);
        private const int WM_DVR_BUTTON_DISP        = (WM_USER + 513);
        private const int WM_DVR_BUTTON_NEW         = (WM_USER + 514);
        private const int WM_DVR_BUTTON_REV         = (WM_USER + 515);
        private const int WM_DVR_BUTTON_VOL_DN      = (WM_USER + 516);
        private const int WM_DVR_BUTTON_VOL_UP      = (WM_USER + 517);
        private const int WM_DVR_BUTTON_FUNC_A      = (WM_USER + 518);
        private const int WM_DVR_BUTTON_FUNC_B      = (WM_USER + 519);
        private const int WM_DVR_BUTTON_FUNC_C      = (WM_USER + 523);
        private const int WM_DVR_BUTTON_FUNC_D      = (WM_USER + 530);
        private const int WM_DVR_BUTTON_FUNC_E      = (WM_USER + 531);
        private const int WM_DVR_BUTTON_FUNC_F      = (WM_USER + 535);
        private const int WM_DVR_BUTTON_FUNC_G      = (WM_USER + 536);
        private const int WM_DVR_BUTTON_FUNC_H      = (WM_USER + 537);

        /// <summary>
        /// This group takes offsets 520 to 522 and 534, so its codes are spread between the FUNC
        /// constants.
        /// </summary>
        private const int WM_DVR_BUTTON_FS_REW      = (WM_USER + 520);
        private const int WM_DVR_BUTTON_FS_LISTEN   = (WM_USER + 521);
        private const int WM_DVR_BUTTON_FS_FF       = (WM_USER + 522);
        private const int WM_DVR_BUTTON_FS_TOP      = (WM_USER + 534);

        private const int WM_DVR_BUTTON_PRIORITY    = (WM_USER + 524);
        private const int WM_DVR_BUTTON_INSERT      = (WM_USER + 525);
        private const int WM_DVR_BUTTON_MS_L        = (WM_USER + 526);
        private const int WM_DVR_BUTTON_MS_R        = (WM_USER + 527);
        private const int WM_DVR_BUTTON_MS_W        = (WM_USER + 528);
        private const int WM_DVR_BUTTON_APL         = (WM_USER + 529);

        private const int WM_DVR_BUTTON_BARCODE     = (WM_USER + 532);
        private const int WM_DVR_BUTTON_MUTE        = (WM_USER + 533);

        /// <summary>
        /// Has exactly one case per constant, 34 in all. Each int constant is positive, so it
        /// converts to the uint return type at compile time. Any value without a case, including an
        /// integer cast to Button that the enum does not define, falls through to the
        /// ArgumentOutOfRangeException, which carries no parameter name.
        /// </summary>
        public static uint GetWindowMessageCode(Button button)
        {
            switch (button)
            {
                case Button.Stop:               return WM_DVR_BUTTON_STOP;
                case Button.Play:               return WM_DVR_BUTTON_PLAY;
                case Button.Rew:                return WM_DVR_BUTTON_REW;
                case Button.Ff:                 return WM_DVR_BUTTON_FF;
                case Button.Rec:                return WM_DVR_BUTTON_REC;
                case Button.Erase:              return WM_DVR_BUTTON_ERASE;
                case Button.Index:              return WM_DVR_BUTTON_INDEX;
                case Button.Menu:               return WM_DVR_BUTTON_MENU;
                case Button.Folder:             return WM_DVR_BUTTON_FOLDER; 
                case Button.Display:            return WM_DVR_BUTTON_DISP;
                case Button.New:                return WM_DVR_BUTTON_NEW; 
                case Button.Rev:                return WM_DVR_BUTTON_REV;
                case Button.VolumeDown:         return WM_DVR_BUTTON_VOL_DN;
                case Button.VolumeUp:           return WM_DVR_BUTTON_VOL_UP;
                case Button.FuncA:              return WM_DVR_BUTTON_FUNC_A;
                case Button.FuncB:              return WM_DVR_BUTTON_FUNC_B;
                case Button.FuncC:              return WM_DVR_BUTTON_FUNC_C;
                case Button.FuncD:              return WM_DVR_BUTTON_FUNC_D;
                case Button.FuncE:              return WM_DVR_BUTTON_FUNC_E;
                case Button.FuncF:              return WM_DVR_BUTTON_FUNC_F;
                case Button.FuncG:              return WM_DVR_BUTTON_FUNC_G;
                case Button.FuncH:              return WM_DVR_BUTTON_FUNC_H;

                case Button.FsRew:              return WM_DVR_BUTTON_FS_REW;
                case Button.FsListen:           return WM_DVR_BUTTON_FS_LISTEN;
                case Button.FsFf:               return WM_DVR_BUTTON_FS_FF;
                case Button.FsTop:              return WM_DVR_BUTTON_FS_TOP;

                case Button.Priority:           return WM_DVR_BUTTON_PRIORITY;
                case Button.Insert:             return WM_DVR_BUTTON_INSERT;
                case Button.MouseLeft:          return WM_DVR_BUTTON_MS_L;
                case Button.MouseRight:         return WM_DVR_BUTTON_MS_R;
                case Button.Trackball:          return WM_DVR_BUTTON_MS_W;
                case Button.ApplicationSpecific:return WM_DVR_BUTTON_APL;

                case Button.Barcode:            return WM_DVR_BUTTON_BARCODE; 
                case Button.Mute:               return WM_DVR_BUTTON_MUTE; 
            }

            throw new System.ArgumentOutOfRangeException();
        }
    }
}
