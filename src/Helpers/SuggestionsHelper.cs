/*
 * Fills an autocomplete box with suggestions downloaded for its text, and only the latest of
 * overlapping calls gets to apply its result. Each call cancels and replaces the shared token
 * source, and a finished download checks its own token on the UI thread before installing its
 * adapter.
 */
using Android.App;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Schedules.Helpers
{
    static class SuggestionsHelper
    {
        private static CancellationTokenSource suggestionsCancel = new CancellationTokenSource();
        public static async Task<List<T>> GetSuggestionsAsync<T>(Activity activity, AutoCompleteTextView auto, Func<string, Task<List<T>>> downloadFunction, Func<T, string> stringSelector)
        {
            // Cancelled before the length check, so shortening the text below two characters also
            // discards a download still running.
            suggestionsCancel.Cancel();
            suggestionsCancel = new CancellationTokenSource();

            if (auto.Text.Length < 2)
            {
                auto.Adapter = null;
                return null;
            }

            // Kept locally because the next call replaces the field.
            CancellationTokenSource cancel = suggestionsCancel;
            // The token is not passed to the download, so a superseded download still finishes and
            // only its result is dropped.
            List<T> data = await downloadFunction(auto.Text);

            ArrayAdapter<string> adapter = new ArrayAdapter<string>(activity, Resource.Layout.support_simple_spinner_dropdown_item, data.Select(stringSelector).ToArray());
            activity?.RunOnUiThread(() =>
            {
                if (cancel.IsCancellationRequested) return;

                auto.Adapter = adapter;
                // Opens the list only when it is hidden and the box is not empty.
                if (!auto.IsPopupShowing && auto.Text.Length > 0) auto.ShowDropDown();
            });

            return data;
        }
    }
}
