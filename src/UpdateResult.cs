/*
 * Collects what one update run saw and did, for SendResult to serialize and upload; the lists
 * start empty, so steps append without null checks.
 */
using System;
using System.Collections.Generic;

namespace AutoUpdate
{
    public class UpdateResult
    {
        public string DeviceName { get; set; }
        public List<string> DeviceIP { get; set; } = new List<string>();

        public List<string> CpoiedFiles { get; set; } = new List<string>();
        public List<string> ExtraFiles { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Joins the title, message and inner message with newlines; with no inner exception, that
        /// line is empty.
        /// </summary>
        public void AddError(Exception ex,string Title)
        {
            Errors.Add(
                Title+"\n"+$"{ex.Message}\n{ex.InnerException?.Message}\n");
        }
    }
}
