/*
 * Stores the new message through the ref, shows it uppercased on the component, then expires its
 * solution to recompute.
 */
using System;
using Grasshopper.Kernel;

namespace Components
{
    public class MessageComponent
    {
        public static void UpdateMessage(GH_Component component, object sender, EventArgs e, ref string message, string value)
        {
            message = value; component.Message = message.ToUpper(); component.ExpireSolution(true);
        }
    }
}
