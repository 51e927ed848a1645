/*
 * Static helper that fills a disruption row's icon, title, vote balance, location, timestamps and
 * description from a TransportDistruption, for use from an adapter's bind step.
 */
using System;
using System.Text;
using Android.Support.V7.Widget;
using Schedules.Helpers;
using Schedules.Models;
using Android.Widget;
using Java.Lang;

namespace Schedules.Adapters
{
    static class DisruptionsAdapterCore
    {
        public static void OnBindViewHolder(RecyclerView.ViewHolder holder, TransportDistruption item)
        {
            holder.ItemView.FindViewById<ImageView>(Resource.Id.icon).SetImageResource(item.IconResId);

            holder.ItemView.FindViewById<TextView>(Resource.Id.title).SetText(item.TypeResId);

            // Positive balances get a plus sign and the rest print as they are: 3 gives "+3", 0
            // gives "0", -2 gives "-2".
            holder.ItemView.FindViewById<TextView>(Resource.Id.related_votes).Text = item.LikesBalance <= 0 ? $"{item.LikesBalance}" : $"+{item.LikesBalance}";
            holder.ItemView.FindViewById<TextView>(Resource.Id.location).Text = holder.ItemView.Context.GetString(Resource.String.ls_location, item.Location);
            holder.ItemView.FindViewById<TextView>(Resource.Id.announce_time).Text = item.AnnounceTime.ToString24();
            // Each optional timestamp shows "-" when it has no value.
            holder.ItemView.FindViewById<TextView>(Resource.Id.last_like_time).Text = item.LastLikeTime?.ToString24() ?? "-";
            holder.ItemView.FindViewById<TextView>(Resource.Id.last_dislike_time).Text = item.LastDislikeTime?.ToString24() ?? "-";
            holder.ItemView.FindViewById<TextView>(Resource.Id.last_change_time).Text = item.LastCommentTime?.ToString24() ?? "-";
            holder.ItemView.FindViewById<TextView>(Resource.Id.description).Text = item.Description;
        }
    }
}
