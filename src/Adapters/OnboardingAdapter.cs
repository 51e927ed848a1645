namespace Schedules.Adapters
{
    using Android.Support.V4.App;

    /// <summary>
    /// Adapter zajišťující přechod mezi jednotlivými stránkami úvodní nápovědy.
    /// </summary>
    public class OnboardingAdapter : FragmentStatePagerAdapter
    {
        /// <summary>
        /// Fragmenty představující jednotlivé stránky nápovědy.
        /// </summary>
        public Fragment[] Fragments { get; }

        /// <summary>
        /// Count follows the array given at construction; the pager shows one page per fragment, in
        /// order.
        /// </summary>
        public override int Count => Fragments.Length;

        /// <summary>Konstruktor adapteru.</summary>
        /// <param name="fm">Správce fragmentů.</param>
        /// <param name="fragments">Kolekce nastavitelných fragmentů.</param>
        public OnboardingAdapter(FragmentManager fm, params Fragment[] fragments) : base(fm)
        {
            Fragments = fragments;
        }

        /// <summary>
        /// The same fragment instances are handed back each time rather than new ones.
        /// </summary>
        public override Fragment GetItem(int position) => Fragments[position];
    }
}
