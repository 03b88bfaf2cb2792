/*
 * Tests the checks that alarm and target rows, the technician editor and user accounts apply
 * before anything is saved. Each test builds its view model straight from data objects, with no
 * service behind it. It then sets the text properties as a user would and checks HasErrors,
 * GetErrors, CanSave and the parsed values. The technician editor receives its permissions through
 * the default messenger, so that test unregisters the editor when it ends.
 */
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The rules an alarm or target row is checked against before it is saved and uploaded.
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public void ABoundedAlarmNeedsTwoNumbersInRisingOrder()
        {
            // A new row is built from a rule alone, with no stored setting, and an empty channel
            // list.
            var alarm = new AlarmTargetViewModel(TriggerRules.Between, new ChannelCollection());

            alarm.Value1 = "5";
            // The second bound is below the first. The error is reported under Value1, not under
            // Value2.
            alarm.Value2 = "3";
            Assert.True(alarm.HasErrors);
            Assert.Contains("The second value is not valid for this rule", alarm.GetErrors("Value1").Cast<string>());

            // Text that does not parse as a number gives its own error, in place of the ordering
            // error.
            alarm.Value1 = "x";
            Assert.Contains("Invalid numeric value", alarm.GetErrors("Value1").Cast<string>());

            alarm.Value1 = "2";
            // With the bounds in rising order, the errors clear and the texts are parsed into the
            // floats of Value.
            alarm.Value2 = "8";
            Assert.False(alarm.HasErrors);
            Assert.Equal(2f, alarm.Value.Value1);
            Assert.Equal(8f, alarm.Value.Value2);
        }

        [Fact]
        public void AnAlarmRowIsValidAgainOnceItsTextOrItsRuleIsRight()
        {
            // A stored value typed wrong, then typed back as it was.
            var alarm = new AlarmTargetViewModel(new AlarmTargetSetting { ChannelId = 1, Rule = TriggerRules.Above, Value1 = 5 }, new ChannelCollection());
            alarm.Value1 = "x";
            // This is the stored 5 written in the current culture's fixed-point format, as the row
            // shows it. Typing it back after bad text clears the earlier error.
            alarm.Value1 = 5f.ToString("F");
            Assert.False(alarm.HasErrors);

            // A bounded rule with equal bounds, changed to a rule of one value.
            var bounded = new AlarmTargetViewModel(TriggerRules.Between, new ChannelCollection());
            bounded.Value1 = "5";
            bounded.Value2 = "5";
            // Changing the rule checks the row again, so equal bounds under a one-value rule leave
            // no error.
            bounded.Rule = TriggerRules.Above;
            Assert.False(bounded.HasErrors);
        }

        [Fact]
        public void ALoadedAlarmKeepsItsStoredValues()
        {
            // A stored bounded setting with no second value loads with Value2 still null, and
            // loading does not mark the row dirty.
            var alarm = new AlarmTargetViewModel(new AlarmTargetSetting { ChannelId = 1, Rule = TriggerRules.Between, Value1 = 1.234f, Value2 = null }, new ChannelCollection());

            Assert.Equal(1.234f, alarm.Value.Value1);
            Assert.Null(alarm.Value.Value2);
            Assert.False(alarm.IsDirty);
        }

        [Fact]
        public void ACancelledAlarmGoesBackToItsStoredValuesEachTime()
        {
            var channels = new ChannelCollection { new Channel { Id = 1, Name = "CH4" } };
            var alarm = new AlarmTargetViewModel(new AlarmTargetSetting { ChannelId = 1, Rule = TriggerRules.Above, Value1 = 5 }, channels);

            alarm.Value1 = "7";
            // Each Reset goes back to the stored 5, not to whatever the row held at the previous
            // Reset. The test checks both the number and its displayed text.
            alarm.Reset();
            alarm.Value1 = "9";
            alarm.Reset();
            Assert.Equal((5f, 5f.ToString("F")), (alarm.Value.Value1, alarm.Value1));

            // Channel 99 is not in the collection, so after Reset the row shows the "(Select)"
            // placeholder as its name.
            var unknown = new AlarmTargetViewModel(new AlarmTargetSetting { ChannelId = 99, Rule = TriggerRules.Above, Value1 = 5 }, channels);
            unknown.Reset();
            Assert.Equal("(Select)", unknown.Name);
        }

        [Fact]
        public void ATechnicianCannotBeDeletedWithoutTheDeletePermission()
        {
            // The constructor's dependencies are left null, since only the list and the
            // permissions message are used.
            var editor = new TechnicianEditorViewModel(null, null, null);
            editor.TechnicianList = new TechnicianList { new TechnicianViewModel(new Technician { Id = 1, TechID = "1", Name = "Ann", Language = "en" }) { IsSelected = true } };
            // Permissions arrive as a tuple of a Guid and a list under the UpdatePermissions
            // token. Only EditTech is granted here, with no delete permission.
            Messenger.Default.Send((Guid.NewGuid(), new List<UserPermission> { UserPermission.EditTech }), MessengerTokens.UpdatePermissions);

            editor.EditCommand.Execute(null);

            Assert.True(editor.IsEditingEnabled);
            Assert.False(editor.DeleteCommand.CanExecute(null));
            // The editor registered itself with the default messenger. Unregistering keeps it from
            // hearing later tests' messages.
            Messenger.Default.Unregister(editor);
        }

        [Fact]
        public void AWindowsAccountWithADomainLoginCanBeSaved()
        {
            var admins = new UserGroup { GroupId = Guid.NewGuid(), GroupName = "System Administrators", UserPermissions = new List<UserPermission>() };
            // A domain login with a backslash, on the AD identity provider, which the login name
            // check accepts.
            var data = new UserAccountData { UserId = Guid.NewGuid(), LoginName = @"OFFICE\ann", FirstName = "Ann", LastName = "Brown", MobilePhone = "0123", IProvider = IdentityProvider.AD, Role = admins };
            var account = new UserAccountModel(data, new List<UserGroup> { admins }, new List<UserAccountData> { data });

            Assert.True(account.CanSave());
            // GetErrors gives null, not an empty list, when the property has no errors.
            Assert.Null(account.GetErrors("LoginName"));
        }

        [Fact]
        public void AStoredAccountKeepsItsPasswordUnlessANewOneIsTyped()
        {
            var admins = new UserGroup { GroupId = Guid.NewGuid(), GroupName = "System Administrators", UserPermissions = new List<UserPermission>() };
            var data = new UserAccountData { UserId = Guid.NewGuid(), LoginName = "ann@example.com", FirstName = "Ann", LastName = "Brown", MobilePhone = "0123", IProvider = IdentityProvider.GAM, Role = admins };
            var stored = new UserAccountModel(data, new List<UserGroup> { admins }, new List<UserAccountData> { data });
            var added = new UserAccountData { LoginName = "bob@example.com", FirstName = "Bob", LastName = "Brown", MobilePhone = "0123", IProvider = IdentityProvider.GAM, Role = admins };

            Assert.True(stored.CanSave());
            // With no password typed, the stored account can be saved. Typing one on its own makes
            // CanSave false.
            stored.Password = "new";
            Assert.False(stored.CanSave());
            // A new account has no UserId and is not in the existing accounts list. On the GAM
            // provider it cannot be saved without a password, and PwdError says so.
            var unsaved = new UserAccountModel(added, new List<UserGroup> { admins }, new List<UserAccountData> { data });
            Assert.False(unsaved.CanSave());
            Assert.Equal("A password is required", unsaved.PwdError);
        }
    }
}
