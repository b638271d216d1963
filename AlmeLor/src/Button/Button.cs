/*
 * Names the button codes carried in device button events. Ica31Handler casts a two-byte code from
 * each button message straight to this type, so each member's number has to match the value on the
 * wire. Any unlisted number still casts without error.
 */
using System;

namespace AlmeLor.Button
{
    public enum Button
    {
        Stop = 4,
        Play = 5,
        Rew = 6,
        Ff = 7,
        Rec = 8,
        Erase = 9,
        Index = 10,
        Menu = 11,
        Folder = 12,
        Display = 13,
        New = 14,
        Rev = 15,
        VolumeDown = 16,
        VolumeUp = 17,
        FuncA = 18,
        FuncB = 19,
        /// <summary>
        /// Declaration order does not follow the numbers. FuncC is 23 and FuncD is 30, which places
        /// them between other groups.
        /// </summary>
        FuncC = 23,
        FuncD = 30,
        FuncE = 31,
        FuncF = 35,
        FuncG = 36,
        FuncH = 37,
        FsRew = 20,
        FsListen = 21,
        FsFf = 22,
        FsTop = 34,
        Priority = 24,
        Insert = 25,
        MouseLeft = 26,
        MouseRight = 27,
        Trackball = 28,
        ApplicationSpecific = 29,
        Barcode = 32,
        Mute = 33,
    }
}
