/*
 * Defines an Entry subclass that adds no members or behaviour.
 */
using Xamarin.Forms;

namespace JalmeRix.View
{
    public class PsEntry : Entry
    {
        public PsEntry()
        {
        }
    }
}
