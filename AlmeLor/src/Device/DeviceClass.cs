/*
 * Lists device models by the class number that devices report. Ica31Handler casts one byte from
 * enumeration replies and connect messages to this type. A 0, which no member has, is treated
 * there as missing and is filled in from its cache.
 */
using AlmeLor.Button;

namespace AlmeLor.Device
{
    public enum DeviceClass
    {
        RS_28 = 1,
        RS_31 = 2,
        /// <summary>
        /// RS_31 and RS_32 share the value 2, so a received 2 equals both and the two cannot be
        /// told apart.
        /// </summary>
        RS_32 = 2,

        DR_1200 = 3,
        DR_1200L = 4,
        DR_2100 = 5,
        DR_2100L = 6,
        DR_2200 = 7,
        DR_2200L = 8,
        DR_2300 = 9,
        DR_2300L = 10,

        DS_3400 = 11,
        DS_3500 = 12,
        DS_5000 = 13,
        DS_5500 = 14,
        DS_7000 = 15,

        /// <summary>
        /// The DS_9x00 members take 21 to 23 even though they are declared before the RM members,
        /// which use 16 to 20.
        /// </summary>
        DS_9000 = 21,
        DS_9500 = 22,
        DS_9100 = 23,

        RM_4000P = 16,
        RM_4010P = 17,
        RM_4015P = 18,

        RM_4100S = 19,
        RM_4110S = 20,
    }
}
