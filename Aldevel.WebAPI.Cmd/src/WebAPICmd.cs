/*
 * Numbers each operation code from 0 for signcheck up to 8 for dvrconfigure, with no gaps.
 */
namespace Aldevel.WebAPI.Cmd
{
    /* Define Operation Code */
    public enum WebAPICmd
    {
        signcheck = 0,

        // common
        authority = 1,
    
        // manage page
        company	= 2,
        account	= 3,
        carlist	= 4,
        cargroup = 5,
	
        eventlog = 6,
        gpslog = 7,

        dvrconfigure = 8
    };
}
