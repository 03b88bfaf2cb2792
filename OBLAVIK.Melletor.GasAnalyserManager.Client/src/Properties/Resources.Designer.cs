//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx (one property per string).
//------------------------------------------------------------------------------
using System.Globalization;
using System.Resources;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Properties
{
    public class Resources
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("OBLAVIK.Melletor.GasAnalyserManager.Client.Properties.Resources", typeof(Resources).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string AlarmEditorTitle => ResourceManager.GetString("AlarmEditorTitle", Culture);
        public static string AlarmTargetValueInvalidNumericValue => ResourceManager.GetString("AlarmTargetValueInvalidNumericValue", Culture);
        public static string AlarmTartgetValue1Error => ResourceManager.GetString("AlarmTartgetValue1Error", Culture);
        public static string AlarmTartgetValue2Error => ResourceManager.GetString("AlarmTartgetValue2Error", Culture);
        public static string AllRoutesIncorrectMessage => ResourceManager.GetString("AllRoutesIncorrectMessage", Culture);
        public static string AppTitle => ResourceManager.GetString("AppTitle", Culture);
        public static string BottleSerialAlreadyExistError => ResourceManager.GetString("BottleSerialAlreadyExistError", Culture);
        public static string BottleSerialIsEmptyError => ResourceManager.GetString("BottleSerialIsEmptyError", Culture);
        public static string CanRunOnlyOneMessage => ResourceManager.GetString("CanRunOnlyOneMessage", Culture);
        public static string CancelConfirmationMessage => ResourceManager.GetString("CancelConfirmationMessage", Culture);
        public static string CancelLabel => ResourceManager.GetString("CancelLabel", Culture);
        public static string CancelSPwarrningMessageLabel => ResourceManager.GetString("CancelSPwarrningMessageLabel", Culture);
        public static string CancelUpdateHeader => ResourceManager.GetString("CancelUpdateHeader", Culture);
        public static string CannotCreateIdIdentifierNonUniqueMessage => ResourceManager.GetString("CannotCreateIdIdentifierNonUniqueMessage", Culture);
        public static string CannotCreateIdIdentifierNonUniqueSavedforSiteMessage => ResourceManager.GetString("CannotCreateIdIdentifierNonUniqueSavedforSiteMessage", Culture);
        public static string CannotCreateIdIdentifierNonUniqueforSiteMessage => ResourceManager.GetString("CannotCreateIdIdentifierNonUniqueforSiteMessage", Culture);
        public static string CannotRunWithAdminConsoleMessage => ResourceManager.GetString("CannotRunWithAdminConsoleMessage", Culture);
        public static string CannotSetPinMessage => ResourceManager.GetString("CannotSetPinMessage", Culture);
        public static string CannotTechnicianNameNotUniqueMessage => ResourceManager.GetString("CannotTechnicianNameNotUniqueMessage", Culture);
        public static string CantDeleteLoggedUserText => ResourceManager.GetString("CantDeleteLoggedUserText", Culture);
        public static string CantSaveUnsavedIdChangesMessage => ResourceManager.GetString("CantSaveUnsavedIdChangesMessage", Culture);
        public static string ChangesSavedText => ResourceManager.GetString("ChangesSavedText", Culture);
        public static string CloseLabel => ResourceManager.GetString("CloseLabel", Culture);
        public static string ConfigurationError => ResourceManager.GetString("ConfigurationError", Culture);
        public static string ConfirmLabel => ResourceManager.GetString("ConfirmLabel", Culture);
        public static string Connecting => ResourceManager.GetString("Connecting", Culture);
        public static string ConnectionIsGood => ResourceManager.GetString("ConnectionIsGood", Culture);
        public static string ConnectionSpecified => ResourceManager.GetString("ConnectionSpecified", Culture);
        public static string DatabaseConnectionError => ResourceManager.GetString("DatabaseConnectionError", Culture);
        public static string DatabaseInitializedAndConfigured => ResourceManager.GetString("DatabaseInitializedAndConfigured", Culture);
        public static string DatabaseInitializedAndEmpty => ResourceManager.GetString("DatabaseInitializedAndEmpty", Culture);
        public static string DatabaseIsEmpty => ResourceManager.GetString("DatabaseIsEmpty", Culture);
        public static string DeleteAccountLabel => ResourceManager.GetString("DeleteAccountLabel", Culture);
        public static string DeleteAccountTitleLabel => ResourceManager.GetString("DeleteAccountTitleLabel", Culture);
        public static string DeleteGroupWarrningMessage => ResourceManager.GetString("DeleteGroupWarrningMessage", Culture);
        public static string DeleteIdsWarrningMessage => ResourceManager.GetString("DeleteIdsWarrningMessage", Culture);
        public static string DeleteQuestionMessage => ResourceManager.GetString("DeleteQuestionMessage", Culture);
        public static string DeleteQuestionTitleLabel => ResourceManager.GetString("DeleteQuestionTitleLabel", Culture);
        public static string DeleteSelectedRoutesMessage => ResourceManager.GetString("DeleteSelectedRoutesMessage", Culture);
        public static string DeleteSiteWarrningMessage => ResourceManager.GetString("DeleteSiteWarrningMessage", Culture);
        public static string DeleteTechniciansMessage => ResourceManager.GetString("DeleteTechniciansMessage", Culture);
        public static string DeleteTechniciansTitleLabel => ResourceManager.GetString("DeleteTechniciansTitleLabel", Culture);
        public static string DoUWantCancelFWUpdateMessage => ResourceManager.GetString("DoUWantCancelFWUpdateMessage", Culture);
        public static string DoYouWantDeleteAlarmsMessage => ResourceManager.GetString("DoYouWantDeleteAlarmsMessage", Culture);
        public static string DuplicateGroupErrorMessage => ResourceManager.GetString("DuplicateGroupErrorMessage", Culture);
        public static string DuplicateSiteNameError => ResourceManager.GetString("DuplicateSiteNameError", Culture);
        public static string DuplicatedAlarmDetectedMessage => ResourceManager.GetString("DuplicatedAlarmDetectedMessage", Culture);
        public static string EditorWarrningNotSavedTitle => ResourceManager.GetString("EditorWarrningNotSavedTitle", Culture);
        public static string EnableGPSLocationMessageManualDeviceNotConnected => ResourceManager.GetString("EnableGPSLocationMessageManualDeviceNotConnected", Culture);
        public static string EnableGPSLocationMessageOff => ResourceManager.GetString("EnableGPSLocationMessageOff", Culture);
        public static string EndLenMustMatchStartLenText => ResourceManager.GetString("EndLenMustMatchStartLenText", Culture);
        public static string EndMustHigherThanStartText => ResourceManager.GetString("EndMustHigherThanStartText", Culture);
        public static string ExitOptionsTitleLabel => ResourceManager.GetString("ExitOptionsTitleLabel", Culture);
        public static string FWUpdateWindowCannotBeClosedMessage => ResourceManager.GetString("FWUpdateWindowCannotBeClosedMessage", Culture);
        public static string FailedToConnectToService => ResourceManager.GetString("FailedToConnectToService", Culture);
        public static string FailedToSaveChangesText => ResourceManager.GetString("FailedToSaveChangesText", Culture);
        public static string FailedToSaveUnauthorizedText => ResourceManager.GetString("FailedToSaveUnauthorizedText", Culture);
        public static string FirmwareUpdateCanceledByUserMessage => ResourceManager.GetString("FirmwareUpdateCanceledByUserMessage", Culture);
        public static string FormatCantEmptyMessage => ResourceManager.GetString("FormatCantEmptyMessage", Culture);
        public static string FormatContainsIncorrectMessage => ResourceManager.GetString("FormatContainsIncorrectMessage", Culture);
        public static string FormatDotCannotBeFirstOrLastMessage => ResourceManager.GetString("FormatDotCannotBeFirstOrLastMessage", Culture);
        public static string FormatOnlyOneDotMessage => ResourceManager.GetString("FormatOnlyOneDotMessage", Culture);
        public static string GasMixNameAlreadyExistError => ResourceManager.GetString("GasMixNameAlreadyExistError", Culture);
        public static string GasMixNameIsEmptyError => ResourceManager.GetString("GasMixNameIsEmptyError", Culture);
        public static string IDIdentifierCantBeEmptyMessage => ResourceManager.GetString("IDIdentifierCantBeEmptyMessage", Culture);
        public static string IdIdentifierShouldBeFullyFilledMessage => ResourceManager.GetString("IdIdentifierShouldBeFullyFilledMessage", Culture);
        public static string IncorrectOrficeDiameterMessage => ResourceManager.GetString("IncorrectOrficeDiameterMessage", Culture);
        public static string IncorrectPipeDiameterMessage => ResourceManager.GetString("IncorrectPipeDiameterMessage", Culture);
        public static string IncorrectRoutesMessage => ResourceManager.GetString("IncorrectRoutesMessage", Culture);
        public static string InvalidDataHeader => ResourceManager.GetString("InvalidDataHeader", Culture);
        public static string MaskShouldContainWildcardText => ResourceManager.GetString("MaskShouldContainWildcardText", Culture);
        public static string MaskShouldMatchAndContainWildcardText => ResourceManager.GetString("MaskShouldMatchAndContainWildcardText", Culture);
        public static string MaskShouldNotContainSpacesErrorLabel => ResourceManager.GetString("MaskShouldNotContainSpacesErrorLabel", Culture);
        public static string MaximumCantEmptyMessage => ResourceManager.GetString("MaximumCantEmptyMessage", Culture);
        public static string MaximumShouldMatchFormatMessage => ResourceManager.GetString("MaximumShouldMatchFormatMessage", Culture);
        public static string MaximumShouldNotExceedFormatMax => ResourceManager.GetString("MaximumShouldNotExceedFormatMax", Culture);
        public static string MinimumCantBeGreaterMaximum => ResourceManager.GetString("MinimumCantBeGreaterMaximum", Culture);
        public static string MinimumCantEmptyMessage => ResourceManager.GetString("MinimumCantEmptyMessage", Culture);
        public static string MinimumShouldMatchFormatMessage => ResourceManager.GetString("MinimumShouldMatchFormatMessage", Culture);
        public static string MinimumShouldNotBeLessThanFormatMin => ResourceManager.GetString("MinimumShouldNotBeLessThanFormatMin", Culture);
        public static string MoreThanTenRouteCantSavedMessage => ResourceManager.GetString("MoreThanTenRouteCantSavedMessage", Culture);
        public static string MustSpecifyChanelMessage => ResourceManager.GetString("MustSpecifyChanelMessage", Culture);
        public static string MustSpecifyNumberMessage => ResourceManager.GetString("MustSpecifyNumberMessage", Culture);
        public static string NameMustSpecifiedMessage => ResourceManager.GetString("NameMustSpecifiedMessage", Culture);
        public static string NewAlarmsSaveMessage => ResourceManager.GetString("NewAlarmsSaveMessage", Culture);
        public static string NewUsersRequireRoleText => ResourceManager.GetString("NewUsersRequireRoleText", Culture);
        public static string NoDatabaseSpecified => ResourceManager.GetString("NoDatabaseSpecified", Culture);
        public static string OnlyDigitsCanBeUsedText => ResourceManager.GetString("OnlyDigitsCanBeUsedText", Culture);
        public static string OnlyLettersCanBeUsedText => ResourceManager.GetString("OnlyLettersCanBeUsedText", Culture);
        public static string OptionsCantEmptyMessage => ResourceManager.GetString("OptionsCantEmptyMessage", Culture);
        public static string OrficeDiameterMustBeMoreZeroMessage => ResourceManager.GetString("OrficeDiameterMustBeMoreZeroMessage", Culture);
        public static string OrficeMustLessPipeMessage => ResourceManager.GetString("OrficeMustLessPipeMessage", Culture);
        public static string OtherError => ResourceManager.GetString("OtherError", Culture);
        public static string PinCannotBeEmptyMessage => ResourceManager.GetString("PinCannotBeEmptyMessage", Culture);
        public static string PinMustHave4digitsMessage => ResourceManager.GetString("PinMustHave4digitsMessage", Culture);
        public static string PipeDiameterMustBeMoreZeroMessage => ResourceManager.GetString("PipeDiameterMustBeMoreZeroMessage", Culture);
        public static string PromptCantEmptyMessage => ResourceManager.GetString("PromptCantEmptyMessage", Culture);
        public static string ProvideValidEndValueText => ResourceManager.GetString("ProvideValidEndValueText", Culture);
        public static string ProvideValidStartValueText => ResourceManager.GetString("ProvideValidStartValueText", Culture);
        public static string PumpWarningMessage => ResourceManager.GetString("PumpWarningMessage", Culture);
        public static string QuestionEditorWarrningNotSavedMessage => ResourceManager.GetString("QuestionEditorWarrningNotSavedMessage", Culture);
        public static string ReadingAdditionalinformation => ResourceManager.GetString("ReadingAdditionalinformation", Culture);
        public static string ReadingSearchWarningMessageText => ResourceManager.GetString("ReadingSearchWarningMessageText", Culture);
        public static string RegistrationErrorMessage => ResourceManager.GetString("RegistrationErrorMessage", Culture);
        public static string RouteCantSavedMessage => ResourceManager.GetString("RouteCantSavedMessage", Culture);
        public static string RouteChangedMessage => ResourceManager.GetString("RouteChangedMessage", Culture);
        public static string RouteMessageTitleLabel => ResourceManager.GetString("RouteMessageTitleLabel", Culture);
        public static string RoutesTabTitleLabel => ResourceManager.GetString("RoutesTabTitleLabel", Culture);
        public static string SchemaIsOutOfDate => ResourceManager.GetString("SchemaIsOutOfDate", Culture);
        public static string SecondValueMustSpecifiedMessage => ResourceManager.GetString("SecondValueMustSpecifiedMessage", Culture);
        public static string SpecifiedReadingAdditionalinformation => ResourceManager.GetString("SpecifiedReadingAdditionalinformation", Culture);
        public static string StartAndEndLenMustMatchWildcardLenText => ResourceManager.GetString("StartAndEndLenMustMatchWildcardLenText", Culture);
        public static string TechnicianIdMustSpecifiedMessage => ResourceManager.GetString("TechnicianIdMustSpecifiedMessage", Culture);
        public static string UnsavedIdChangesMessage => ResourceManager.GetString("UnsavedIdChangesMessage", Culture);
        public static string UnsavedIdChangesMessageTitle => ResourceManager.GetString("UnsavedIdChangesMessageTitle", Culture);
        public static string UnsavedOptionsMessage => ResourceManager.GetString("UnsavedOptionsMessage", Culture);
        public static string UnsavedUserChangesMessage => ResourceManager.GetString("UnsavedUserChangesMessage", Culture);
        public static string UnsavedUserChangesTitle => ResourceManager.GetString("UnsavedUserChangesTitle", Culture);
        public static string UploadSPGpsLocationMessage => ResourceManager.GetString("UploadSPGpsLocationMessage", Culture);
        public static string UsersPopupSaveUserErrorMessage => ResourceManager.GetString("UsersPopupSaveUserErrorMessage", Culture);
        public static string UsersPopupSaveUserMessage => ResourceManager.GetString("UsersPopupSaveUserMessage", Culture);
    }
}
