# Shared by the two OCR stand-ins in this folder (fenvarex-ocr and mineru): renders PDF pages with
# Debian's poppler-utils (pdfinfo, pdftoppm) and reads them with Debian's tesseract-ocr.
import os, subprocess, sys, tempfile


def fail(code, message):
    sys.stderr.write(message + "\n")
    sys.exit(code)


def page_count(path):
    out = subprocess.run(["pdfinfo", path], capture_output=True, text=True)
    if out.returncode != 0:
        fail(2, f"unreadable PDF: {os.path.basename(path)}")
    for line in out.stdout.splitlines():
        if line.startswith("Pages:"):
            return int(line.split()[1])
    return 0


def read_image(image):
    """Text and mean word confidence (0..1) of one image."""
    with tempfile.TemporaryDirectory() as tmp:
        base = os.path.join(tmp, "out")
        run = subprocess.run(["tesseract", image, base, "-l", "eng", "txt", "tsv"], capture_output=True, text=True)
        if run.returncode != 0:
            fail(2, f"unreadable image: {os.path.basename(image)}: {run.stderr.strip()}")
        text = open(base + ".txt", encoding="utf-8").read().strip()
        confs = []
        for row in open(base + ".tsv", encoding="utf-8").read().splitlines()[1:]:
            cols = row.split("\t")
            if len(cols) >= 12 and cols[11].strip() and float(cols[10]) >= 0:
                confs.append(float(cols[10]))
        return text, (sum(confs) / len(confs) / 100.0) if confs else 0.0


def read(path, page=None, dpi=300):
    """[(page number, text, confidence)] for a PDF (one entry per page) or an image."""
    if not os.path.isfile(path):
        fail(2, f"file not found: {path}")
    if not path.lower().endswith(".pdf"):
        text, conf = read_image(path)
        return [(1, text, conf)]
    pages = [page] if page else range(1, page_count(path) + 1)
    result = []
    with tempfile.TemporaryDirectory() as tmp:
        for p in pages:
            prefix = os.path.join(tmp, f"p{p}")
            run = subprocess.run(["pdftoppm", "-r", str(dpi), "-f", str(p), "-l", str(p), "-png", "-singlefile", path, prefix],
                                 capture_output=True, text=True)
            if run.returncode != 0:
                fail(2, f"page {p} could not be rendered: {run.stderr.strip()}")
            text, conf = read_image(prefix + ".png")
            result.append((p, text, conf))
    return result
