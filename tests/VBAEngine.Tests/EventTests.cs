/*
 * Checks that form, control and class events fired through COM reach the module as handler calls
 * named prefix_Event with their arguments, recorded in module.Log, and that they stop once
 * unadvised.
 */
using Interop.JsForms;
using VBAEngine.Interop;
using VBAEngine.Interop.Unsafe;
using VBARuntime.Util;
using Xunit;

namespace VBAEngine.Tests
{
    public unsafe class EventTests
    {
        [Fact]
        public void UserFormAndChildControlEvents()
        {
            VbaModule module = new VbaModule();
            UserForm form = new UserForm("UserForm1");
            FormControl button = new FormControl("CommandButton1");
            form.Controls.Add(button);
            IComEventHandler handler = ComUtil.CreateFormEventHandler();
            // The true argument also hooks the controls in form.Controls, each under its own name,
            // as the logged CommandButton1_Click shows, while the form uses the given UserForm
            // prefix.
            handler.AdviseUserForm(module, "UserForm", form, true);
            form.Fire("Click");
            button.Fire("Click", 5);
            // By the expected log, the click with 6 is lost after UnadviseForAdviser and 7 arrives
            // after ReAdvise; after Unadvise neither the form's Click nor 8 is logged.
            handler.UnadviseForAdviser();
            button.Fire("Click", 6);
            handler.ReAdvise();
            button.Fire("Click", 7);
            handler.Unadvise();
            form.Fire("Click");
            button.Fire("Click", 8);
            Assert.Equal(new[] { "UserForm_Click", "CommandButton1_Click 5", "CommandButton1_Click 7" }, module.Log);
        }

        [Fact]
        public void FormControlEventsOnlyWhileTheAdviserIsEnabled()
        {
            VbaModule module = new VbaModule();
            FormControl control = new FormControl("Button");
            ComUtil.CreateFormEventHandler().AdviseFormControl(module, "Btn", control);
            control.Fire("Change");
            UserFormEventAdviser* adviser;
            FormControl other = new FormControl("Other");
            // other gets a second adviser by hand; after the byte write below only Btn_Change is
            // in the log, so other's Change reaches no handler.
            other.__RegistEventRequester(Module1.CreateUserFormEventAdviser(module, "Btn", other, &adviser));
            *((byte*)adviser + 8) = 0;
            other.Fire("Change");
            Assert.Equal(new[] { "Btn_Change" }, module.Log);
        }

        [Fact]
        public void ClassRaiseEventReachesTheHandler()
        {
            VbaModule module = new VbaModule(), source = new VbaModule();
            VBAComObject sourceObject = VBAComObject.Create(source);
            IComEventHandler handler = ComUtil.CreateFormEventHandler();
            handler.Advise(module, "Src", sourceObject);
            source.RaiseEvent("Changed", 5);
            handler.Unadvise();
            source.RaiseEvent("Changed", 6);
            Assert.Equal(new[] { "Src_Changed 5" }, module.Log);
            // By the end the wrapper passed to Advise reports itself destroyed, and the event
            // raised after Unadvise is not logged.
            Assert.True(sourceObject.IsDestroyed());
        }
    }
}
