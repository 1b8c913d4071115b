/*
 * Declares an empty base class; derived types inherit no members from it.
 */
using System.Runtime.CompilerServices;

namespace IpAddressControl
{
    public class BaseViewModel
    {
    }
}
