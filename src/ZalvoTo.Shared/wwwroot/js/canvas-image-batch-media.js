// Image preparation for generated batch images: the provider image is drawn at exactly the
// requested pixel size (nearest-neighbour for pixel art), on white unless transparency was asked
// for, and returned as PNG base64 with whether it has any visible and any transparent pixel.
function loadImage(base64, mime) {
    return new Promise((resolve, reject) => {
        const img = new Image();
        img.onload = () => resolve(img);
        img.onerror = () => reject(new Error("The generated image could not be decoded."));
        img.src = `data:${mime || "image/png"};base64,${base64}`;
    });
}

export async function prepare(base64, mime, width, height, pixelArt, transparent) {
    const img = await loadImage(base64, mime);
    const canvas = document.createElement("canvas");
    canvas.width = width;
    canvas.height = height;
    const ctx = canvas.getContext("2d");
    ctx.imageSmoothingEnabled = !pixelArt;
    if (!transparent) {
        ctx.fillStyle = "#ffffff";
        ctx.fillRect(0, 0, width, height);
    }
    // Cover the target size, keeping the aspect ratio and centring the crop.
    const scale = Math.max(width / img.naturalWidth, height / img.naturalHeight);
    const w = img.naturalWidth * scale, h = img.naturalHeight * scale;
    ctx.drawImage(img, (width - w) / 2, (height - h) / 2, w, h);
    const pixels = ctx.getImageData(0, 0, width, height).data;
    let hasContent = false, hasTransparency = false;
    for (let i = 3; i < pixels.length; i += 4) {
        if (pixels[i] > 0) hasContent = true;
        if (pixels[i] < 255) hasTransparency = true;
        if (hasContent && hasTransparency) break;
    }
    const dataUrl = canvas.toDataURL("image/png");
    return { base64: dataUrl.slice(dataUrl.indexOf(",") + 1), width, height, hasTransparency, hasContent };
}
