/*
 * Registers the odesolve region with the host: its tag, its region type, a menu entry that creates
 * a new `Odesolve`, and a context menu for choosing the integration method. No clipboard formats
 * or drag-and-drop file types are offered, and `Initialize` and `Dispose` do nothing.
 */
using System;
using SMath.Controls;
using SMath.Manager;

namespace ODESolvers
{
    public class OdesolveRegion : IPluginCustomRegion
    {
        public string TagName { get; } = "odesolve";

        public Type RegionType => typeof(Odesolve);

        public string[] SupportedClipboardFormats => new string[0];

        public DragAndDropFileType[] DragAndDropFileTypes => new DragAndDropFileType[0];

        public RegionBase CreateNew(SessionProfile sessionProfile)
        {
            return new Odesolve(sessionProfile);
        }

        /// <summary>
        /// Initial check marks come from the first selected region, which must be an `Odesolve` or
        /// the cast throws. The actions then work on `args.CurrentRegion`.
        /// </summary>
        public MenuButton[] GetContextMenuItems(MenuContext context)
        {
            var region = (Odesolve)context.CurrentRegions[0];
            // Choosing Fixed sets it and clears `Adaptive`, keeping the two flags exclusive after
            // a menu choice; only the clicked button's check mark is updated here.
            var fixedRK = new MenuButton("Fixed")
            {
                Action = (MenuButtonArgs args) =>
                {
                    var r = (Odesolve)args.CurrentRegion;
                    r.Fixed = true;
                    r.Adaptive = false;
                    args.MenuButton.Checked = r.Fixed;
                },
                Checked = region.Fixed
            };


            // The mirror of Fixed: it sets `Adaptive` and clears `Fixed`.
            var adaptiveRK = new MenuButton("Adaptive")
            {
                Action = (MenuButtonArgs args) =>
                {
                    var r = (Odesolve)args.CurrentRegion;
                    r.Adaptive = true;
                    r.Fixed = false;
                    args.MenuButton.Checked = r.Adaptive;
                },
                Checked = region.Adaptive
            };

            return new MenuButton[] { fixedRK, adaptiveRK };
        }


        public MenuButton[] GetMenuItems(SessionProfile sessionProfile)
        {
            // As a plugin template, the action hands back a fresh `Odesolve` built from the
            // session profile through `args.CurrentRegion`.
            var menuOdesolve = new MenuButton("odesolve")
            {
                Behavior = MenuButtonBehavior.PluginTemplate,
                Action = (MenuButtonArgs args) => { args.CurrentRegion = CreateNew(args.SessionProfile); }
            };

            return new MenuButton[] { menuOdesolve };
        }

        public void Initialize()
        {

        }


        public void Dispose()
        {
        }
    }
}
