/*
 * Records one print request: the document kind and optional subject id, title, PDF relative path,
 * printer, copies, duplex, job state, result text, the requesting user, and the spooler's job id.
 */
namespace DalviZa.Domain.Entities
{
    public class PrintJob
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string DocumentKind { get; set; } = "";
        public System.Guid? SubjectId { get; set; }
        public string Title { get; set; } = "";
        public string PdfRelativePath { get; set; } = "";
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public bool Duplex { get; set; }
        public PrintJobState State { get; set; }
        public string ResultDetail { get; set; } = "";
        public System.Guid ActorUserId { get; set; }
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
        public string SpoolJobId { get; set; } = "";
    }
}
