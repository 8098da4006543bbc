/*
 * Declares an empty class with no fields, methods or behaviour.
 */
using System.Management;
using System.Windows.Forms;

namespace QualaRix
{
    class USBWatcher
    {

    }
}
