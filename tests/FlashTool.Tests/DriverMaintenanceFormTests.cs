/*
 * Builds a maintenance view model with six cards, one for each action tag. It clicks each card's
 * button in turn and expects two things: the matching callback ran last, and the loader was called
 * exactly once more after the click. The last card's tag is a link, and the test expects it to
 * reach the final string callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlashTool;
using Xunit;

public class DriverMaintenanceFormTests
{
    [Fact]
    public void EachCardButtonReachesItsCallbackThenReloads()
    {
        string[] values = { "audit", "check-devcon", "fast-reinstall", "hard-clean", "open-maintenance", "https://example.org/d.zip" };
        // Each card's tag and payload both equal v. The button is found by Tag, and the recorded
        // call can be compared to the same string.
        var cards = values.Select(v => new DriverMaintenanceCardViewModel(v, v, "", "", "", DriverMaintenanceTone.Info, "Go", v, true)).ToList();
        var vm = new DriverMaintenanceViewModel("PC", "", "", default, "", "", default,
            new List<DriverMaintenanceGuideStepViewModel>(), new List<DriverMaintenanceSuggestionViewModel>(), cards);
        var calls = new List<string>();
        int loads = 0;
        // The async callbacks complete at once, so each click has finished its work by the time
        // the asserts run.
        Task Call(string name) { calls.Add(name); return Task.CompletedTask; }
        using var form = new DriverMaintenanceForm(() => { loads++; return Task.FromResult(vm); },
            () => Call("audit"), () => Call("check-devcon"), () => Call("fast-reinstall"), () => Call("hard-clean"),
            () => calls.Add("open-maintenance"), calls.Add);
        form.Show();

        foreach (var v in values)
        {
            int before = loads;
            Buttons(form).Single(b => (string)b.Tag == v).PerformClick();
            Assert.Equal(v, calls.Last());
            Assert.Equal(before + 1, loads);
        }
        Assert.Equal(values, calls);
    }

    static IEnumerable<Button> Buttons(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => x is Button b ? new[] { b } : Buttons(x));
}
