/*
 * Shows one disruption from the Intent and lets the user vote on it and on its comments, add
 * comments and delete their own. Every action is a call to OnlineDataService that returns the
 * whole changed disruption. UpdateAsync awaits that call, stores the answer in the disruption
 * field and runs Show again, which rebuilds the detail row, labels, counts and comment list from
 * scratch. The click handlers read the field only when they fire, so each post goes against the
 * latest version the server returned. Votes and authorship are keyed by MainActivity.InstanceID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using static Schedules.Models.TransportDistruption;
using AlertDialog = Android.App.AlertDialog;

namespace Schedules.Activities
{
    /// <summary>
    /// One disruption ("disruption" extra): its fields as the list row shows them, like and
    /// dislike, and its comments, which can be added, liked, disliked and, one's own, deleted.
    /// Every change is sent to the server, and the disruption it returns is shown.
    /// </summary>
    [Android.App.Activity(Label = "@string/disruption_title", ParentActivity = typeof(MainActivity))]
    public class DisruptionActivity : AppCompatActivity
    {
        /// <summary>
        /// Starts as the Intent extra and is replaced by every non-null server answer in
        /// UpdateAsync.
        /// </summary>
        private TransportDistruption disruption;

        private RecyclerView detail, comments;
        private TextView affectedLines;
        private View progress, nocomments;
        private Button like, dislike;
        private EditText name, comment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_disruption);

            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            detail = FindViewById<RecyclerView>(Resource.Id.detail);
            comments = FindViewById<RecyclerView>(Resource.Id.comments);
            affectedLines = FindViewById<TextView>(Resource.Id.affected_lines);
            progress = FindViewById(Resource.Id.progress);
            nocomments = FindViewById(Resource.Id.nocomments);
            like = FindViewById<Button>(Resource.Id.like);
            dislike = FindViewById<Button>(Resource.Id.dislike);
            name = FindViewById<EditText>(Resource.Id.name);
            comment = FindViewById<EditText>(Resource.Id.comment);

            disruption = Intent.GetExtra<TransportDistruption>("disruption");

            // The name typed last time is offered again.
            name.Text = OfflineDataService.GetUserName(this);

            // The call starts at the click and reads the disruption field at that moment, so it
            // posts against the last version shown.
            like.Click += async (s, e) => await UpdateAsync(OnlineDataService.PostLikeAsync(disruption, MainActivity.InstanceID));
            dislike.Click += async (s, e) => await UpdateAsync(OnlineDataService.PostDislikeAsync(disruption, MainActivity.InstanceID));

            FindViewById<Button>(Resource.Id.send).Click += async (s, e) =>
            {
                // Blank or whitespace-only text sends nothing, and the name is not saved either.
                if (string.IsNullOrWhiteSpace(comment.Text))
                    return;

                // A null name counts as empty. It is saved before the post, so it is kept even
                // when the server cannot be reached.
                var authorName = (name.Text ?? "").Trim();
                OfflineDataService.SetUserName(this, authorName);

                // Author is this install's id, which ShowCommentDialog later compares to offer
                // delete. Time is the device's local time.
                var sent = await UpdateAsync(OnlineDataService.PostCommentAsync(disruption, new Comment
                {
                    Author = MainActivity.InstanceID,
                    AuthorName = authorName,
                    Text = comment.Text.Trim(),
                    Time = DateTime.Now
                }));

                // The text is cleared only when the server answered. On a null answer the typed
                // comment stays for another try.
                if (sent)
                    comment.Text = "";
            };

            Show();
        }

        /// <summary>
        /// Shows everything from the current disruption.
        /// </summary>
        private void Show()
        {
            // The same row as in the list, bound by the same code.
            detail.SetAdapter(new NoClickRecyclerAdapter<TransportDistruption>(new[] { disruption }, Resource.Layout.listitem_disruption, DisruptionsAdapterCore.OnBindViewHolder));

            // ?.Count > 0 is false for a null list, so both null and empty leave the line blank.
            // Routes with short names 9 and 22 give "9, 22" inside the resource string.
            affectedLines.Text = disruption.AffectedRoutes?.Count > 0
                ? GetString(Resource.String.affected_lines_list, string.Join(", ", disruption.AffectedRoutes.Select(r => r.ShortName)))
                : "";

            like.Text = GetString(Resource.String.like_count, disruption.Likes);
            dislike.Text = GetString(Resource.String.dislike_count, disruption.Dislikes);

            // Comments may be null, which gives an empty list. Rows follow the order in which the
            // collection's Values enumerate.
            var adapter = new GenericRecyclerAdapter<Comment>(disruption.Comments?.Values ?? Enumerable.Empty<Comment>(), Resource.Layout.row_comment, OnBindComment);
            // A new adapter is made on every Show, and the handler reads from that same adapter,
            // so a position always maps to the list it was shown from.
            adapter.ItemClick += (s, e) => ShowCommentDialog(adapter[e.Position]);
            comments.SetAdapter(adapter);

            nocomments.Visibility = adapter.ItemCount == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OnBindComment(RecyclerView.ViewHolder holder, Comment item)
        {
            holder.ItemView.FindViewById<TextView>(Resource.Id.author).Text = item.AuthorName;
            holder.ItemView.FindViewById<TextView>(Resource.Id.time).Text = item.Time.ToString24();
            holder.ItemView.FindViewById<TextView>(Resource.Id.comment_text).Text = item.Text;
            // Likes 3 and dislikes 1 show as "+3 / -1".
            holder.ItemView.FindViewById<TextView>(Resource.Id.votes).Text = $"+{item.Likes} / -{item.Dislikes}";
        }

        /// <summary>
        /// Offers like and dislike, and delete for one's own comment.
        /// </summary>
        private void ShowCommentDialog(Comment c)
        {
            // Each entry pairs a label with a call that is not made yet. Nothing is sent until an
            // item is picked, and the dialog's item index picks the entry at the same position in
            // this list.
            var actions = new List<(int Text, Func<Task<TransportDistruption>> Call)>
            {
                (Resource.String.comment_like, () => OnlineDataService.PostLikeAsync(disruption, c, MainActivity.InstanceID)),
                (Resource.String.comment_dislike, () => OnlineDataService.PostDislikeAsync(disruption, c, MainActivity.InstanceID))
            };
            // Delete is offered only when the comment's Author equals this install's id, the value
            // the send button stores as Author.
            if (c.Author == MainActivity.InstanceID)
                actions.Add((Resource.String.comment_delete, () => OnlineDataService.DeleteCommentAsync(disruption, c)));

            new AlertDialog.Builder(this)
                .SetTitle(Resource.String.comment)
                .SetItems(actions.Select(a => GetString(a.Text)).ToArray(), async (s, e) =>
                {
                    await UpdateAsync(actions[e.Which].Call());
                })
                .Show();
        }

        /// <summary>
        /// Waits for a call that returns the changed disruption and shows it; a null answer means
        /// the server could not be reached and shows the dialog that says so.
        /// </summary>
        private async Task<bool> UpdateAsync(Task<TransportDistruption> call)
        {
            // Progress stays visible for the wait and is hidden in finally, even when the call
            // throws. Exceptions are not caught here and go on to the caller.
            progress.Visibility = ViewStates.Visible;
            try
            {
                var result = await call;
                // A null answer leaves the shown disruption unchanged.
                if (result == null)
                {
                    new AlertDialog.Builder(this)
                        .SetMessage(Resource.String.api_is_down)
                        .SetPositiveButton(Resource.String.ok, delegate { })
                        .SetCancelable(true)
                        .Show();
                    return false;
                }

                // Stored first, so that Show and any later click use the server's version.
                disruption = result;
                Show();
                return true;
            }
            finally
            {
                progress.Visibility = ViewStates.Gone;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Up only finishes, so the screen underneath comes back rather than a new parent
            // activity being started.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
