/*
 * Models a user-reported traffic disruption with its location, affected routes, expected delay,
 * comments and votes. Votes are kept as sets of instance ids, so each instance counts once per
 * set, and the counts and the balance are derived from those sets. LastUpdateTime combines the
 * announce time with the last like, dislike and comment times. The vote methods do not touch those
 * timestamps, so callers must set them. The nested Comment type uses the same voting scheme for
 * each comment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Schedules.Models
{
    public class TransportDistruption
    {
        /// <summary>
        /// -1 marks a disruption with no assigned id. Because Equals compares Id alone, any two
        /// such disruptions compare equal.
        /// </summary>
        public long Id { get; set; } = -1;

        public DisruptionType Type { get; set; } = DisruptionType.Other;

        public float Latitude { get; set; }
        public float Longitude { get; set; }

        public string Location { get; set; }

        public DateTime AnnounceTime { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }

        public List<Route> AffectedRoutes { get; set; } = new List<Route>();

        public bool AffectsOtherRoutes { get; set; }
        /// <summary>
        /// Either bound may be null, which leaves that side of the range open.
        /// </summary>
        public (int? Lower, int? Upper) DelayRange { get; set; }

        /// <summary>
        /// Comments are sorted by key, so iteration runs in ascending comment id.
        /// </summary>
        public SortedDictionary<long, Comment> Comments { get; set; } = new SortedDictionary<long, Comment>();

        /// <summary>
        /// Json.NET serializes public fields, while the derived counts are ignored, so the sets
        /// travel with the object. Neither add method touches the other set, so one instance id can
        /// be in both likes and dislikes.
        /// </summary>
        public HashSet<string> likes = new HashSet<string>();

        [JsonIgnore]
        public int Likes { get => likes.Count; }

        public void AddLike(string instanceId) => likes.Add(instanceId);
        public void RemoveLike(string instanceId) => likes.Remove(instanceId);

        public HashSet<string> dislikes = new HashSet<string>();

        [JsonIgnore]
        public int Dislikes { get => dislikes.Count; }

        public void AddDislike(string instanceId) => dislikes.Add(instanceId);
        public void RemoveDislike(string instanceId) => dislikes.Remove(instanceId);

        [JsonIgnore]
        public int LikesBalance { get => Likes - Dislikes; }

        public DateTime? LastLikeTime { get; set; }

        public DateTime? LastDislikeTime { get; set; }

        public DateTime? LastCommentTime { get; set; }

        /// <summary>
        /// Takes the latest of the set times by ticks. For example, announced at 08:00, liked at
        /// 08:30 and commented at 09:15 gives 09:15. The result has DateTimeKind.Unspecified
        /// because it is built from ticks.
        /// </summary>
        [JsonIgnore]
        public DateTime LastUpdateTime
        {
            get
            {
                long val = AnnounceTime.Ticks;

                if (LastLikeTime.HasValue)
                    val = Math.Max(val, LastLikeTime.Value.Ticks);

                if (LastDislikeTime.HasValue)
                    val = Math.Max(val, LastDislikeTime.Value.Ticks);

                if (LastCommentTime.HasValue)
                    val = Math.Max(val, LastCommentTime.Value.Ticks);

                return new DateTime(val);
            }
        }

        /// <summary>
        /// Accident, Carrier and Construction each have their own drawable. Every other type,
        /// including Other, falls back to the generic one.
        /// </summary>
        [JsonIgnore]
        public int IconResId
        {
            get
            {
                switch (Type)
                {
                    case DisruptionType.Accident:
                        return Resource.Drawable.dist_crash;
                    case DisruptionType.Carrier:
                        return Resource.Drawable.dist_bus_stop;
                    case DisruptionType.Construction:
                        return Resource.Drawable.dist_road_work;
                    default:
                        return Resource.Drawable.dist_other;
                }
            }
        }

        /// <summary>
        /// Uses the same case split as IconResId to pick the string resource naming the type.
        /// </summary>
        [JsonIgnore]
        public int TypeResId
        {
            get
            {
                switch (Type)
                {
                    case DisruptionType.Accident:
                        return Resource.String.disruption_type_crash;
                    case DisruptionType.Carrier:
                        return Resource.String.disruption_type_bus_stop;
                    case DisruptionType.Construction:
                        return Resource.String.disruption_type_road_work;
                    default:
                        return Resource.String.disruption_type_other;
                }
            }
        }

        public override bool Equals(object obj) => Id.Equals((obj as TransportDistruption)?.Id);

        public override int GetHashCode() => Id.GetHashCode() + base.GetType().GetHashCode();

        public override string ToString() => $"{Type}@{Location} ({AnnounceTime})";

        /// <summary>
        /// Comment equality uses Author and Time rather than Id, so two comments by one author at
        /// the same moment count as one.
        /// </summary>
        public class Comment
        {
            public long Id { get; set; } = -1;

            public DateTime Time { get; set; }
            public string Author { get; set; }
            public string AuthorName { get; set; }
            public string Text { get; set; }

            public HashSet<string> likes = new HashSet<string>();

            [JsonIgnore]
            public int Likes { get => likes.Count; }

            public void AddLike(string instanceId) => likes.Add(instanceId);
            public void RemoveLike(string instanceId) => likes.Remove(instanceId);

            public HashSet<string> dislikes = new HashSet<string>();

            [JsonIgnore]
            public int Dislikes { get => dislikes.Count; }

            public void AddDislike(string instanceId) => dislikes.Add(instanceId);
            public void RemoveDislike(string instanceId) => dislikes.Remove(instanceId);

            public override bool Equals(object obj) => Author.Equals((obj as Comment)?.Author) && Time.Equals((obj as Comment)?.Time);

            public override int GetHashCode() => Author.GetHashCode() + Time.GetHashCode() + base.GetType().GetHashCode();

            public override string ToString() => $"{AuthorName}: {Text} ({Time})";
        }
    }
}
