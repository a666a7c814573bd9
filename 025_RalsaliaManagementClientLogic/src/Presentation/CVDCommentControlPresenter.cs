/*
 * Edits the comment of one CVD. The constructor loads the comment into the control, wires its
 * save, cancel and text-changed events, and disables the control if the user lacks EditCvdComment
 * permission. TextChanged compares the text with the last saved comment, which enables the buttons
 * and sets commentChanged. Save sends the text asynchronously and makes it the new baseline only
 * on success, while cancel restores that baseline. On Close, an unsaved change prompts the user
 * before the events are detached.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CVDCommentControlPresenter : AbstractPresenter, ICVDCommentControlPresenter
    {
        private readonly IManagementApi api;
        private readonly ICVDCommentControl commentControl;
        /// <summary>
        /// Baseline for change detection. It changes only after a successful save.
        /// </summary>
        private string originalComment;
        private readonly PvdId pvdId;
        private bool commentChanged;

        public CVDCommentControlPresenter(string serverIp,
                                          IManagementSnapin snapin,
                                          IManagementApi api,
                                          ICVDCommentControl commentControl,
                                          ManagementCvdInfo cvd)
            : base(serverIp, snapin)
        {
            this.api = api;
            this.commentControl = commentControl;
            pvdId = cvd.PvdId;
            originalComment = cvd.Comment;

            commentControl.Comment = cvd.Comment;
            commentControl.SetUpdateBy(cvd);
            commentControl.OnSave += CommentWindow_OnSave;
            commentControl.OnCancel += CommentWindow_OnCancel;
            commentControl.TextChanged += TextChanged;

            if (!UserActionPermissions.ActionPermission(serverIp, UserActions.EditCvdComment))
            {
                commentControl.Disable();
            }
        }

        public override void Close()
        {
            CheckIfCommentChanged();

            commentControl.OnCancel -= CommentWindow_OnCancel;
            commentControl.OnSave -= CommentWindow_OnSave;
            commentControl.TextChanged -= TextChanged;
            base.Close();
        }

        private void CheckIfCommentChanged()
        {
            if (commentChanged)
            {
                var res = snapin.ShowConfirmActionMessage(ManagementStrings.CVDCommentChangedWouldYouLikeToSave(),
                                                          ManagementStrings.CVDCommentChanged());
                // The text is captured after the prompt, so the async call sends what the control
                // holds when the user answers.
                var newComment = commentControl.Comment;
                if (res)
                {
                    // ActionUtils.DoNothing is passed as the success callback because the
                    // presenter is closing.
                    ASyncInvoke(() => api.UpdateCvdComment(pvdId, newComment), ActionUtils.DoNothing);
                }
            }
        }

        private void CommentWindow_OnCancel()
        {
            commentControl.Comment = originalComment;
            commentChanged = false;
        }

        private void CommentWindow_OnSave()
        {
            var newComment = commentControl.Comment;

            // Callbacks are in order: the work; success, which resets the flag and baseline;
            // error, which puts the baseline text back in the control; and a last callback that
            // disables the buttons.
            ASyncInvoke(() => api.UpdateCvdComment(pvdId, newComment)
            , () =>
            {
                commentChanged = false;
                originalComment = newComment;
            }
            , e => { commentControl.Comment = originalComment; }
            , () => { commentControl.ValidateButtons(false); });
        }

        private void TextChanged()
        {
            // Worked cases: original empty, new "x" gives valid; original "a", new "b" gives
            // valid; original "a", new "" gives valid, since Equals fails; original "a", new "a"
            // gives not valid; both empty gives not valid.
            var originalIsEmpty = string.IsNullOrEmpty(originalComment);
            var newCommentNotEmpty = !string.IsNullOrEmpty(commentControl.Comment);
            var commentvalid = originalIsEmpty && newCommentNotEmpty;
            if (!commentvalid && !originalIsEmpty)
            {
                commentvalid = !originalComment.Equals(commentControl.Comment);
            }

            commentControl.ValidateButtons(commentvalid);
            commentChanged = commentvalid;
        }
    }
}
