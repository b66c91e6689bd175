using System.Collections.Generic;

namespace FlashTool
{
    /// <summary>
    /// Kompletný view-model pre obrazovku údržby ovládačov.
    /// </summary>
    public sealed record DriverMaintenanceViewModel
    {
        /// <summary>
        /// Inicializuje nový view-model obrazovky údržby ovládačov.
        /// </summary>
        public DriverMaintenanceViewModel(
            string MachineName,
            string BannerTitle,
            string BannerDetail,
            DriverMaintenanceTone BannerTone,
            string GuideTitle,
            string GuideDetail,
            DriverMaintenanceTone GuideTone,
            IReadOnlyList<DriverMaintenanceGuideStepViewModel> GuideSteps,
            IReadOnlyList<DriverMaintenanceSuggestionViewModel> Suggestions,
            IReadOnlyList<DriverMaintenanceCardViewModel> Cards)
        {
            // Values are stored exactly as passed, with no null checks, so a null title or list
            // reaches the screen unchanged.
            this.MachineName = MachineName;
            this.BannerTitle = BannerTitle;
            this.BannerDetail = BannerDetail;
            this.BannerTone = BannerTone;
            this.GuideTitle = GuideTitle;
            this.GuideDetail = GuideDetail;
            this.GuideTone = GuideTone;
            // The lists are kept by reference, not copied. A caller that still holds a mutable
            // list can change what this record shows. Record equality compares these members with
            // their default Equals, so two view-models with identical steps in different list
            // instances compare unequal unless the list type overrides Equals.
            this.GuideSteps = GuideSteps;
            this.Suggestions = Suggestions;
            this.Cards = Cards;
        }

        /// <summary>
        /// Názov aktuálneho zariadenia.
        /// </summary>
        public string MachineName { get; init; }

        /// <summary>
        /// Titulok bannera.
        /// </summary>
        public string BannerTitle { get; init; }

        /// <summary>
        /// Detail bannera.
        /// </summary>
        public string BannerDetail { get; init; }

        /// <summary>
        /// Tón bannera.
        /// </summary>
        public DriverMaintenanceTone BannerTone { get; init; }

        /// <summary>
        /// Titulok diagnostického sprievodcu.
        /// </summary>
        public string GuideTitle { get; init; }

        /// <summary>
        /// Text diagnostického sprievodcu.
        /// </summary>
        public string GuideDetail { get; init; }

        /// <summary>
        /// Tón diagnostického sprievodcu.
        /// </summary>
        public DriverMaintenanceTone GuideTone { get; init; }

        /// <summary>
        /// Kroky diagnostiky.
        /// </summary>
        public IReadOnlyList<DriverMaintenanceGuideStepViewModel> GuideSteps { get; init; }

        /// <summary>
        /// Návrhy krokov.
        /// </summary>
        public IReadOnlyList<DriverMaintenanceSuggestionViewModel> Suggestions { get; init; }

        /// <summary>
        /// Karty ovládačov pripravené na zobrazenie.
        /// </summary>
        public IReadOnlyList<DriverMaintenanceCardViewModel> Cards { get; init; }

        /// <summary>
        /// Rozloží view-model na jednotlivé hodnoty.
        /// </summary>
        public void Deconstruct(
            out string MachineName,
            out string BannerTitle,
            out string BannerDetail,
            out DriverMaintenanceTone BannerTone,
            out string GuideTitle,
            out string GuideDetail,
            out DriverMaintenanceTone GuideTone,
            out IReadOnlyList<DriverMaintenanceGuideStepViewModel> GuideSteps,
            out IReadOnlyList<DriverMaintenanceSuggestionViewModel> Suggestions,
            out IReadOnlyList<DriverMaintenanceCardViewModel> Cards)
        {
            // The out parameters follow the constructor's parameter order, so positional unpacking
            // lines up with how the record was built. Reordering either one shifts the values into
            // the wrong variables without any compile error wherever the types match, for example
            // swapping BannerTitle and BannerDetail.
            MachineName = this.MachineName;
            BannerTitle = this.BannerTitle;
            BannerDetail = this.BannerDetail;
            BannerTone = this.BannerTone;
            GuideTitle = this.GuideTitle;
            GuideDetail = this.GuideDetail;
            GuideTone = this.GuideTone;
            // The same list instances are handed out again, so changes through them also affect
            // this record.
            GuideSteps = this.GuideSteps;
            Suggestions = this.Suggestions;
            Cards = this.Cards;
        }
    }
}
