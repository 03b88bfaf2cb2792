/*
 * Edits the sample-point questions that belong to the item identified by Id. The constructor loads
 * the questions into a QuestionModelList, hooks the list's change events, enables editing on each
 * question and listens for RemoveQuestion messages. Each question property change, add or removal
 * re-queries whether Save and Add can run, and both depend on dirty questions being valid. Save
 * sends the tuple (Id, list) on EditSPQuestionsComplete and closes the dialog with true. Cancel
 * closes it with false. Closing the window while a question is dirty asks for confirmation, except
 * while a save is closing it.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Properties;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.ViewModels
{
  public class QuestionEditorDialogViewModel : ModelBase
  {
    /// <summary>
    /// This is cleared only for the length of OnSaveQuestions, so that a close caused by saving
    /// skips the unsaved-changes prompt.
    /// </summary>
    private bool showTheMessage = true;

    private QuestionModel _selectedQuestion;
    private int _maxQuestions;

    /// <summary>
    /// A handler to return error from the underlying model objects
    /// </summary>

    public IErrorHandler Handler { get; set; }

    #region Public Properties

    /// <summary>
    /// An identifier sent back with the edited questions
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Configuration of the SPQuestions
    /// </summary>
    public QuestionModelList Questions { get; set; }

    public QuestionModel SelectedQuestion
    {
      get => _selectedQuestion;
      set
      {
        Set(() => SelectedQuestion, ref _selectedQuestion, value);
      }
    }

    

    public int MaxQuestions
    {
      get => _maxQuestions;
      set
      {
        Set(() => MaxQuestions, ref _maxQuestions, value);
      }

    }
    #endregion

    public QuestionEditorDialogViewModel(int id, List<Question> questions, int maxquestions)
    {
      this.Id = id;
      this.Questions = new QuestionModelList(QuestionLevel.SamplePoint);
      // The handler is attached before AddList, so any Add notifications raised while loading also
      // subscribe the initial questions.
      this.Questions.CollectionChanged += QuestionsOnCollectionChanged;
      this.Questions.AddList(questions);
      this.MaxQuestions = maxquestions;

      foreach (var q in Questions)
      {
        q.EditorEnabled = true;
      }

      // Any QuestionModel sent with the RemoveQuestion token is passed to OnRemoveQuestion.
      Messenger.Default.Register<QuestionModel>(this, MessengerTokens.RemoveQuestion, OnRemoveQuestion);
    }

    #region SaveQuestions

    private RelayCommand _saveConfigCommand;

    public RelayCommand SaveQuestions
    {
      get
      {
        return _saveConfigCommand
               ?? (_saveConfigCommand = new RelayCommand(
                   () =>
                   {
                     OnSaveQuestions();
                   },
                   () => CanSave()
               ));
      }
    }

    /// <summary>
    /// Saving needs no errors, a change to the list or to some question, and every dirty question
    /// valid. For example, with two dirty questions where one is invalid, this returns false, and
    /// an untouched list also gives false.
    /// </summary>
    private bool CanSave()
    {
      if (HasErrors) return false;
      if (Questions.IsDirty || Questions.Any(x => x.IsDirty))
      {
        return CheckAllIsValid();
      }
      return false;
    }

    private void OnSaveQuestions()
    {
      // The flag is reset only after the close message has been sent, so any OnCloseWindow call
      // made during the send sees it as false.
      this.showTheMessage = false;
      var list = this.Questions.GetList();
      Messenger.Default.Send((this.Id, list), MessengerTokens.EditSPQuestionsComplete);
      Messenger.Default.Send(true, MessengerTokens.CloseQuestionEditorDialog);
      SaveQuestions.RaiseCanExecuteChanged();
      AddQuestion.RaiseCanExecuteChanged();
      this.showTheMessage = true;
    }
    #endregion

    #region Cancel
    private RelayCommand _cancelCommand;

    public RelayCommand Cancel => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => { OnCancel(); }));

    private RelayCommand<CancelEventArgs> _windowClosingCommand;
    public RelayCommand<CancelEventArgs> WindowClosingCommand => _windowClosingCommand ?? (_windowClosingCommand = new RelayCommand<CancelEventArgs>(OnCloseWindow));

    public void CancelChanges()
    {
      SaveQuestions.RaiseCanExecuteChanged();
      AddQuestion.RaiseCanExecuteChanged();
    }

    private void OnCloseWindow(CancelEventArgs e)
    {
      // Only the questions' own IsDirty is checked here, not Questions.IsDirty. Answering No sets
      // e.Cancel, which keeps the window open, while Yes lets it close.
      if (this.Questions.Any(q => q.IsDirty) && this.showTheMessage)
      {
        if (MessageBox.Show(Resources.QuestionEditorWarrningNotSavedMessage,
          Resources.EditorWarrningNotSavedTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
        {
          e.Cancel = true;
          return;
        }
        else
        {
          this.CancelChanges();
        }
      }
    }

    private void OnCancel()
    {
      this.CancelChanges();
      Messenger.Default.Send(false, MessengerTokens.CloseQuestionEditorDialog);
    }

    #endregion

    #region AddQuestion

    private RelayCommand _addQuestion;

    public RelayCommand AddQuestion
    {
      get
      {
        return _addQuestion
               ?? (_addQuestion = new RelayCommand(
                   () =>
                   {
                     OnAddQuestion();
                   },
                   () => CanAdd()
               ));
      }
    }

    private void OnAddQuestion()
    {
      // Questions.IsDirty is set so that CanSave's change check passes from the list itself,
      // whatever the new question reports.
      this.Questions.Add(new AlphanumericQuestion(), true, addedFromUI: true);
      this.Questions.IsDirty = true;
      SaveQuestions.RaiseCanExecuteChanged();
      AddQuestion.RaiseCanExecuteChanged();
    }

    private bool CanAdd()
    {
      // Adding is blocked only while some dirty question is invalid. With no dirty questions,
      // adding is always allowed.
      return !Questions.Any(x => x.IsDirty) || CheckAllIsValid();
    }


    #endregion
    #region Helper methods

    private void QuestionsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Only Add and Remove change subscriptions; Replace and Reset actions leave the handlers as
      // they are.
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        foreach (QuestionModel i in e.NewItems)
        {
          i.PropertyChanged += OnQuestionChanged;
        }
      }
      else if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        foreach (QuestionModel i in e.OldItems)
        {
          i.PropertyChanged -= OnQuestionChanged;
        }
      }
    }

    private void OnQuestionChanged(object sender, PropertyChangedEventArgs e)
    {
      // && binds tighter than ||, so a "Unit" change refreshes the commands even when
      // ShouldValidate is false.
      if (sender is QuestionModel q && q.ShouldValidate(e.PropertyName) || e.PropertyName == "Unit")
      {
        SaveQuestions.RaiseCanExecuteChanged();
        AddQuestion.RaiseCanExecuteChanged();
      }
    }

    private void OnRemoveQuestion(QuestionModel q)
    {
      // Questions of other levels are not removed, although the commands are still refreshed
      // below.
      if (q.Type == QuestionLevel.SamplePoint)
      {
        bool canDel = true;
        // A dirty question is removed only after the user answers Yes, and No is the default. A
        // clean question is removed without asking.
        if (q.IsDirty && MessageBox.Show(Resources.DeleteQuestionMessage, Resources.DeleteQuestionTitleLabel,
          MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
          canDel = false;
        }

        if (canDel)
        {
          this.Questions.Remove(q);
          this.Questions.IsDirty = true;
        }
      }
      SaveQuestions.RaiseCanExecuteChanged();
      AddQuestion.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only dirty questions are checked, and their IsValid values are ANDed together. With no dirty
    /// questions the result is true.
    /// </summary>
    private bool CheckAllIsValid()
    {
      bool valid = true;
      foreach (var i in this.Questions)
      {
        if (i.IsDirty)
        {
          valid &= i.IsValid;
        }
      }
      return valid;
    }
    #endregion
  }
}
