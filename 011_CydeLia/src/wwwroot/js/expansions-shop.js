// The shop page's browser side (ExpansionsPage and its components call these through JS interop):
// notifications, interface sounds, the mosaic and carousel layout, leaving the shop, and the purchase
// dialog's transfer countdown, which calls back the dialog's CountdownComplete and WipeEnded.
(function () {
    let dialog = null;
    let audio = null;

    // The open PurchaseConfirmation, called back when the transfer countdown and the reveal wipe end.
    window.shopPurchaseDialog = function (dotNetRef) {
        dialog = dotNetRef;
    };

    window.shopSignTransaction = function () {
        const counter = document.querySelector('.countdown__value[data-countdown-ms]');
        const total = counter ? Number(counter.dataset.countdownMs) : 2000;
        const start = performance.now();

        const tick = function () {
            const left = Math.max(0, total - (performance.now() - start));
            if (counter) {
                const seconds = Math.floor(left / 1000);
                counter.textContent = '00:' + String(seconds).padStart(2, '0') + '.' + String(Math.floor(left % 1000)).padStart(3, '0');
            }

            if (left > 0) {
                requestAnimationFrame(tick);
                return;
            }

            const target = dialog;
            if (target) {
                target.invokeMethodAsync('CountdownComplete')
                    .then(() => setTimeout(() => target.invokeMethodAsync('WipeEnded').catch(() => { }), 1200))
                    .catch(() => { });
            }
        };
        requestAnimationFrame(tick);
    };

    window.shopNotify = function (summary, detail) {
        let host = document.querySelector('.shop-notifications');
        if (!host) {
            host = document.createElement('div');
            host.className = 'shop-notifications';
            document.body.appendChild(host);
        }

        const note = document.createElement('div');
        note.className = 'shop-notification';
        const title = document.createElement('div');
        title.className = 'shop-notification__summary';
        title.textContent = summary;
        const text = document.createElement('div');
        text.className = 'shop-notification__detail';
        text.textContent = detail;
        note.append(title, text);
        host.appendChild(note);
        setTimeout(() => note.remove(), 5000);
    };

    // Short interface tones, made in the browser (one pitch per sound name).
    window.shopSound = function (name) {
        try {
            audio = audio || new AudioContext();
            let hash = 0;
            for (const c of String(name)) {
                hash = (hash * 31 + c.charCodeAt(0)) % 997;
            }

            const oscillator = audio.createOscillator();
            const gain = audio.createGain();
            oscillator.frequency.value = 300 + hash;
            gain.gain.setValueAtTime(0.05, audio.currentTime);
            gain.gain.exponentialRampToValueAtTime(0.0001, audio.currentTime + 0.12);
            oscillator.connect(gain).connect(audio.destination);
            oscillator.start();
            oscillator.stop(audio.currentTime + 0.12);
        } catch {
            // no audio output
        }
    };

    window.shopPlaySoundPreview = function (url) {
        new Audio(url).play().catch(() => { });
    };

    window.shopExit = function () {
        window.close();
        if (!window.closed) {
            history.length > 1 ? history.back() : location.assign('/');
        }
    };

    // Four columns; a cell is as tall as a column is wide. ShopMosaic places the items in cell units.
    window.shopLayoutMosaic = function () {
        document.querySelectorAll('.grid-stack').forEach(grid => {
            const cell = grid.clientWidth / 4;
            grid.style.setProperty('--gs-cell-height', cell + 'px');
            grid.style.height = (Number(grid.dataset.rows) || 0) * cell + 'px';
        });
    };

    // The arrows beside a horizontal carousel scroll it by one item.
    window.shopLayoutCarousels = function () {
        document.querySelectorAll('.product-horizontal-carousel').forEach(carousel => {
            if (carousel.dataset.ready) {
                return;
            }

            carousel.dataset.ready = 'true';
            const track = carousel.querySelector('.product-horizontal-carousel__viewport') || carousel;
            const arrows = carousel.querySelectorAll('.product-horizontal-carousel__arrow');
            arrows.forEach((arrow, index) => {
                arrow.disabled = track.scrollWidth <= track.clientWidth;
                arrow.addEventListener('click', () => {
                const item = track.querySelector('.product-horizontal-carousel__media');
                    track.scrollBy({ left: (index === 0 ? -1 : 1) * (item ? item.clientWidth : 200), behavior: 'smooth' });
                });
            });
        });
    };

    // The page may render before this deferred script has loaded: lay out once it has, and on resize.
    window.addEventListener('resize', () => window.shopLayoutMosaic());
    window.shopLayoutMosaic();
    window.shopLayoutCarousels();
})();
