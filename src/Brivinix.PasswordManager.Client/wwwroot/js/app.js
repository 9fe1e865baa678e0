// Passwords are encrypted in the browser with crypto.subtle: AES-256-GCM under a key derived from the
// encryption key by PBKDF2 (SHA-256) with a random salt; salt, IV and cipher text are stored as base64.
const aesKey = async (encryptionKey, salt) => crypto.subtle.deriveKey(
    { name: 'PBKDF2', salt, iterations: 100000, hash: 'SHA-256' },
    await crypto.subtle.importKey('raw', new TextEncoder().encode(encryptionKey), 'PBKDF2', false, ['deriveKey']),
    { name: 'AES-GCM', length: 256 }, false, ['encrypt', 'decrypt']);

window.cryptoAesEncrypt = async (text, encryptionKey) => {
    const salt = crypto.getRandomValues(new Uint8Array(16));
    const iv = crypto.getRandomValues(new Uint8Array(12));
    const cipher = new Uint8Array(await crypto.subtle.encrypt({ name: 'AES-GCM', iv },
        await aesKey(encryptionKey, salt), new TextEncoder().encode(text)));
    return btoa(String.fromCharCode(...salt, ...iv, ...cipher));
};

// A wrong key fails the GCM tag check and gives null.
window.cryptoAesDecrypt = async (data, encryptionKey) => {
    try {
        const bytes = Uint8Array.from(atob(data), c => c.charCodeAt(0));
        const plain = await crypto.subtle.decrypt({ name: 'AES-GCM', iv: bytes.slice(16, 28) },
            await aesKey(encryptionKey, bytes.slice(0, 16)), bytes.slice(28));
        return new TextDecoder().decode(plain);
    } catch {
        return null;
    }
};

window.copyTextToClipboard = text => navigator.clipboard.writeText(text);

window.downloadFileFromByteArray = (fileName, bytes) => {
    const link = document.createElement('a');
    link.href = URL.createObjectURL(new Blob([bytes], { type: 'text/csv' }));
    link.download = fileName;
    link.click();
    URL.revokeObjectURL(link.href);
};
