/*
 * Saves a named set of print options for one user: printer, copies (default 1), duplex, landscape,
 * and whether it is that user's default.
 */
namespace DalviZa.Domain.Entities
{
    public class PrintPreset
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.Guid UserId { get; set; }
        public string Name { get; set; } = "";
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public bool Duplex { get; set; }
        public bool Landscape { get; set; }
        public bool IsDefault { get; set; }
    }
}
