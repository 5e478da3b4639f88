'use strict';

(() => {
  const webview = window.chrome && window.chrome.webview;
  const $ = id => document.getElementById(id);
  const all = (selector, root = document) => [...root.querySelectorAll(selector)];
  const limits = { login: 64, password: 256, email: 254 };

  let last = null;
  let resendDeadline = 0;
  let resendPending = false;
  let shownError = '';

  function send(type, payload = {}) {
    if (webview) {
      webview.postMessage(JSON.stringify({ type, payload }));
    }
  }

  const text = (id, value) => { $(id).textContent = value == null ? '' : String(value); };
  const forms = () => all('form[data-screen]');
  const formOf = screen => document.querySelector(`form[data-screen="${screen}"]`);

  function setFieldError(input, message) {
    const field = input.closest('.field');
    field.classList.toggle('invalid', !!message);
    field.querySelector('small').textContent = message || input.dataset.hint || '';
    input.setAttribute('aria-invalid', message ? 'true' : 'false');
  }

  function clearErrors(form) {
    all('input[name]:not([type=checkbox])', form).forEach(input => setFieldError(input, ''));
    form.querySelector('.form-error').textContent = '';
  }

  function showError(form, fieldName, message) {
    clearErrors(form);
    if (!message) {
      return;
    }
    const input = fieldName && form.querySelector(`input[name="${fieldName}"]`);
    if (input) {
      setFieldError(input, message);
      input.focus();
    } else {
      form.querySelector('.form-error').textContent = message;
    }
  }

  const chars = n => `${n} ${n % 10 === 1 && n % 100 !== 11 ? 'символа' : 'символов'}`;

  function localProblem(form) {
    for (const input of all('input[name]', form)) {
      if (input.classList.contains('code') && !/^\d{6}$/.test(input.value)) {
        return [input, 'Введите код из шести цифр, который пришёл в письме.'];
      }
      const length = input.value.length;
      if (length && length < input.minLength) {
        return [input, `Не короче ${chars(input.minLength)}.`];
      }
      if (input.maxLength > 0 && length > input.maxLength) {
        return [input, `Не длиннее ${chars(input.maxLength)}.`];
      }
    }
    return null;
  }

  const payloads = {
    'sign-in': f => ['sign-in', { login: f.login.value, password: f.password.value, remember: f.remember.checked }],
    'register': f => ['register', { login: f.login.value, email: f.email.value, password: f.password.value }],
    'register-code': f => ['register-confirm', { code: f.code.value }],
    'recovery': f => ['recovery', { email: f.email.value }],
    'recovery-code': f => ['recovery-confirm', { code: f.code.value, password: f.password.value }],
  };

  forms().forEach(form => {
    form.addEventListener('submit', event => {
      event.preventDefault();
      const problem = localProblem(form);
      if (problem) {
        showError(form, problem[0].name, problem[1]);
        return;
      }
      send(...payloads[form.dataset.screen](form.elements));
    });
    form.addEventListener('input', event => {
      const input = event.target;
      if (input.classList.contains('code')) {
        input.value = input.value.replace(/\D/g, '');
      }
      if (input.closest('.field')) {
        setFieldError(input, '');
      }
    });
  });

  all('.remember').forEach(box => box.addEventListener('change', () => {
    all('.remember').forEach(other => { other.checked = box.checked; });
    send('remember-changed', { remember: box.checked });
  }));

  document.addEventListener('click', event => {
    const button = event.target.closest('[data-send]');
    if (!button || button.disabled) {
      return;
    }
    const { send: type, ...payload } = button.dataset;
    if (button.classList.contains('resend')) {
      resendPending = true;
    }
    send(type, payload);
  });

  $('drag').addEventListener('mousedown', event => {
    if (event.button === 0) {
      event.preventDefault();
      send('window-drag');
    }
  });

  function applyRules(rules) {
    const bounds = {
      login: rules && [rules.minimumLoginLength, rules.maximumLoginLength],
      password: rules && [rules.minimumPasswordLength, rules.maximumPasswordLength],
      email: rules && [0, rules.maximumEmailLength],
    };
    all('input[data-rule]').forEach(input => {
      const kind = input.dataset.rule;
      const [min, max] = bounds[kind] || [0, limits[kind]];
      const top = Math.min(max > 0 ? max : limits[kind], limits[kind]);
      input.maxLength = top;
      if (min > 0) {
        input.minLength = Math.min(min, top);
      } else {
        input.removeAttribute('minlength');
      }
      const hint = kind === 'email' || !rules ? '' : min > 0 ? `От ${input.minLength} до ${chars(top)}` : `До ${chars(top)}`;
      if (input.dataset.hint !== hint) {
        input.dataset.hint = hint;
        if (!input.closest('.field').classList.contains('invalid')) {
          setFieldError(input, '');
        }
      }
    });
  }

  function countdown() {
    const left = Math.max(0, Math.ceil((resendDeadline - Date.now()) / 1000));
    all('.resend').forEach(button => {
      button.disabled = left > 0;
      button.textContent = left > 0
        ? `Отправить ещё раз через ${Math.floor(left / 60)}:${String(left % 60).padStart(2, '0')}`
        : 'Отправить код ещё раз';
    });
  }
  setInterval(countdown, 1000);

  function renderAccountForms(state, screenChanged) {
    const form = state.form;
    const before = last && last.form;
    const seconds = form.resendAfterSeconds || 0;
    if (screenChanged || !before || before.resendAfterSeconds !== seconds || (resendPending && !form.busy)) {
      resendDeadline = Date.now() + seconds * 1000;
      resendPending = resendPending && form.busy;
    }
    countdown();

    forms().forEach(f => {
      f.querySelector('fieldset').disabled = form.busy;
      f.classList.toggle('busy', form.busy);
      if (screenChanged) {
        all('input[type=password], input.code', f).forEach(input => { input.value = ''; });
      }
      if (screenChanged || !before || before.login !== form.login) {
        all('input[name=login]', f).forEach(input => { input.value = form.login || ''; });
      }
      if (screenChanged || !before || before.email !== form.email) {
        all('input[name=email]', f).forEach(input => { input.value = form.email || ''; });
      }
    });
    all('.masked').forEach(node => { node.textContent = form.maskedEmail || form.email || 'вашу почту'; });

    const errorKey = [state.screen, form.busy, form.errorField, form.error].join('|');
    const active = formOf(state.screen);
    if (active && errorKey !== shownError) {
      showError(active, form.errorField, form.error);
    }
    shownError = errorKey;

    if (screenChanged && active && !form.busy && !form.error) {
      const empty = all('input:not([type=checkbox])', active).find(input => !input.value);
      (empty || active.querySelector('input')).focus();
    }
  }

  function renderCharacters(characters) {
    const list = $('characters');
    const notes = {
      loading: 'Загружаем список персонажей…',
      empty: 'На этой учётной записи пока нет персонажей. Создайте первого в игре.',
      error: 'Не удалось загрузить персонажей. Попробуйте войти ещё раз позже.',
    };
    list.replaceChildren(...(characters.mode === 'list' && characters.items || []).map(item => {
      const row = document.createElement('li');
      const name = document.createElement('strong');
      const about = document.createElement('span');
      const place = document.createElement('span');
      name.textContent = item.name;
      about.textContent = `${item.className || ''} · ${item.level} ур.`;
      place.textContent = item.place || '';
      place.className = 'muted';
      row.append(name, about, place);
      return row;
    }));
    list.parentElement.querySelector('h2').hidden = characters.mode === 'hidden';
    text('characters-note', notes[characters.mode]);
    $('characters-note').className = characters.mode === 'error' ? 'error-note' : 'muted';
  }

  function formatDate(value) {
    const match = /^(\d{4})-(\d{2})-(\d{2})/.exec(value || '');
    return match ? `${match[3]}.${match[2]}.${match[1]}` : value || '';
  }

  function renderNews(news) {
    $('news').replaceChildren(...news.map(entry => {
      const item = document.createElement('li');
      const head = document.createElement('div');
      const date = document.createElement('time');
      const title = document.createElement('h3');
      const body = document.createElement('p');
      head.className = 'news-head';
      date.textContent = formatDate(entry.date);
      head.append(date);
      if (entry.category) {
        const tag = document.createElement('span');
        tag.className = 'tag';
        tag.textContent = entry.category;
        head.append(tag);
      }
      title.textContent = entry.title;
      body.textContent = entry.body;
      item.append(head, title, body);
      return item;
    }));
    $('news-empty').hidden = news.length > 0;
  }

  function renderServer(server, state) {
    $('server-dot').className = `dot ${server.online ? 'online' : 'offline'}`;
    text('server-name', server.name || 'Сервер');
    text('server-state', server.online ? 'в сети' : 'недоступен');
    text('server-players', server.players == null ? '—' : server.players);
    text('server-uptime', server.uptime || '—');
    text('server-line', server.line);
    text('client-version', state.clientVersion || '—');
  }

  function renderProgress(state) {
    const progress = state.progress;
    const box = $('progress');
    box.dataset.mode = progress.mode;
    text('status-text', state.statusText);
    const determinate = progress.mode === 'determinate' && progress.percent != null;
    text('progress-percent', determinate ? `${progress.percent}%` : '');
    $('progress-fill').style.width = determinate ? `${progress.percent}%` : '';
    ['caption', 'amount', 'rate', 'remaining'].forEach(name => {
      const node = $(`progress-${name}`);
      node.textContent = progress[name] || '';
      node.hidden = !progress[name];
    });
  }

  function renderState(state) {
    const screenChanged = !last || last.screen !== state.screen;
    document.body.dataset.activity = state.activity;
    document.body.dataset.stage = state.stage;
    all('.side > [data-screen]').forEach(panel => { panel.hidden = panel.dataset.screen !== state.screen; });

    renderAccountForms(state, screenChanged);
    renderServer(state.server, state);
    applyRules(state.server.accountRules);
    renderNews(state.news || []);
    renderProgress(state);

    text('account-login', state.account.login);
    if (!last || last.account.remember !== state.account.remember) {
      all('.remember').forEach(box => { box.checked = state.account.remember; });
    }
    renderCharacters(state.characters);

    text('client-directory', state.settings.clientDirectory || 'не выбрана');
    $('client-directory').title = state.settings.clientDirectory || '';
    text('display-mode', state.settings.displayMode || '—');

    all('.action').forEach(button => { button.disabled = state.locked; });
    const play = $('play');
    play.textContent = state.play.label;
    play.disabled = state.locked || !state.play.enabled;
    $('update').hidden = !state.updateAvailable;
    last = state;
  }

  function setDialog(open) {
    $('dialog').hidden = !open;
    all('main, footer, nav').forEach(node => { node.inert = open; });
  }

  function showDialog(dialog) {
    $('dialog-box').dataset.tone = ['warning', 'error'].includes(dialog.tone) ? dialog.tone : 'info';
    text('dialog-title', dialog.title);
    text('dialog-text', dialog.text);
    setDialog(true);
    $('dialog-ok').focus();
  }

  $('dialog-ok').addEventListener('click', () => setDialog(false));
  document.addEventListener('keydown', event => {
    if (event.key === 'Escape' && !$('dialog').hidden) {
      setDialog(false);
    }
  });

  function reveal(animate) {
    const body = document.body;
    body.classList.remove('veiled', 'fade-in');
    if (animate) {
      void body.offsetWidth;
      body.classList.add('fade-in');
    }
  }

  const handlers = {
    state: renderState,
    dialog: showDialog,
    window: payload => reveal(!!payload.animate),
  };

  if (webview) {
    webview.addEventListener('message', event => {
      const message = typeof event.data === 'string' ? JSON.parse(event.data) : event.data;
      const handle = message && handlers[message.type];
      if (handle && message.payload) {
        handle(message.payload);
      }
    });
  }

  send('ui-ready');
})();
